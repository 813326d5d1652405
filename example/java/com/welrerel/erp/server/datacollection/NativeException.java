package com.welrerel.erp.server.datacollection;

import java.util.ArrayList;
import java.util.List;

/** Collects the errors that the native code reports through setErrList, one String[6] each. */
public class NativeException {
    /** Each entry is {key, severityLevel, errorCode, module, category, message}. */
    public final List<String[]> errors = new ArrayList<>();

    public void setErrList(String key, String severityLevel, String errorCode, String module,
            String category, String message) {
        synchronized (errors) {
            errors.add(new String[] { key, severityLevel, errorCode, module, category, message });
        }
    }

    public List<String[]> getErrList() {
        synchronized (errors) {
            return new ArrayList<>(errors);
        }
    }

    @Override
    public String toString() {
        StringBuilder sb = new StringBuilder();
        for (String[] e : getErrList()) {
            sb.append(String.format("key=%s severity=%s code=%s module=%s category=%s: %s%n",
                    e[0], e[1], e[2], e[3], e[4], e[5]));
        }
        return sb.toString();
    }
}
