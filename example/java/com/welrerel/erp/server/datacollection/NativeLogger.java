package com.welrerel.erp.server.datacollection;

/** The native code's log: it calls log(level, message), which prints to stderr. */
public final class NativeLogger {
    private NativeLogger() {
    }

    public static void log(int level, String message) {
        System.err.println("[native L" + level + "] " + message);
    }
}
