package com.welrerel.erp.server.datacollection;

import java.util.Hashtable;

/** Receives the rows of a native job, one call per row, as the native code makes them. */
public interface NativeListener {
    /** A row maps each asked column name to its value as text. */
    void updateData(Hashtable row);
}
