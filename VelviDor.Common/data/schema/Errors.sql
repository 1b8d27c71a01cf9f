-- Errors.db: the error log that Helpers.Log writes through DB.WriteErrorToDB.
-- Built from this file (run in VelviDor.Common/data):
--   python3 -c "import sqlite3; c = sqlite3.connect('Errors.db'); c.executescript(open('schema/Errors.sql').read()); c.close()"
-- DB.Errors lists the rows newest first by error_id; occurred reads back as DateTime.
PRAGMA page_size = 512;

create table errors (
    error_id         INTEGER PRIMARY KEY AUTOINCREMENT,
    message          VARCHAR,
    callstack        VARCHAR,
    comment          VARCHAR,
    function_name    VARCHAR,
    inner_ex_message VARCHAR,
    occurred         DATETIME
);

VACUUM;
