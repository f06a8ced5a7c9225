CREATE TABLE devices (serial TEXT PRIMARY KEY, manufacturer TEXT, manufacturer_full TEXT, model TEXT, `group` TEXT,
    ip TEXT, location TEXT, class TEXT, approved INTEGER, protocol_version INTEGER, description TEXT, created TEXT);
CREATE TABLE `values` (serial TEXT NOT NULL, prop_name TEXT NOT NULL, oid TEXT NOT NULL, value TEXT, raw_value TEXT,
    changed TEXT, PRIMARY KEY (serial, prop_name, oid));
CREATE TABLE value_statistics (id INTEGER PRIMARY KEY AUTOINCREMENT, serial TEXT, prop_name TEXT, description TEXT,
    `index` INTEGER, oid TEXT, value TEXT, raw_value TEXT, created TEXT DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE replacements (id INTEGER PRIMARY KEY AUTOINCREMENT, serial TEXT, name TEXT, slot INTEGER,
    date TEXT DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE session_cache (token TEXT PRIMARY KEY, ip_addr_white TEXT, user_agent TEXT, host_name TEXT,
    host_address TEXT, login TEXT, created TEXT, last_active TEXT);
CREATE TABLE scans_ip (id INTEGER PRIMARY KEY AUTOINCREMENT, fromIP TEXT, toIP TEXT,
    started TEXT DEFAULT CURRENT_TIMESTAMP, finished TEXT);
CREATE TABLE upload_history (id INTEGER PRIMARY KEY AUTOINCREMENT, date TEXT DEFAULT CURRENT_TIMESTAMP, status TEXT,
    message TEXT);
