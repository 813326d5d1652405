/*
 * Declares two interop context node types, each with a static flag initialized to false.
 */
namespace msclr.interop
{
    internal class InteropContextNodeOne : context_node_base
    {
        public static bool _Needs_Context = false;
    }

    internal class InteropContextNodeTwo : context_node_base
    {
        public static bool _Needs_Context = false;
    }
}
