using System;
using System.Management.Automation;
using msclr.interop;

namespace PowershellData
{
	public partial class Exchange
	{
		/// <summary>
		/// Takes the session id that keys the caches and the credential of domainCredentials.
		/// </summary>
		public unsafe void setCredentials(JNIEnv_* jniEnv, _jobject* domainCredentials, _jstring* sessionId, marshal_context context)
		{
			this.sessionIdFinal = this.ConvertJStringToCSString(sessionId) ?? "";
			this.creds = this.GetJNICredential(domainCredentials);
			this.isCredRcvd = this.creds != null;
			this.Log(1, "Exchange::setCredentials session: " + this.sessionIdFinal);
		}

		/// <summary>
		/// Logs and drains the errors that the last command left on ps.
		/// </summary>
		public void readError(string method)
		{
			foreach (ErrorRecord errorRecord in this.ps.Streams.Error.ReadAll())
			{
				this.Log(2, "Exchange::" + method + " ERROR: " + errorRecord.Exception.Message);
			}
		}
	}
}
