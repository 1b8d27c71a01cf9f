-- DynamicData.db: plates, their cells and the application settings.
-- Built from this file (run in VelviDor.Common/data):
--   python3 -c "import sqlite3; c = sqlite3.connect('DynamicData.db'); c.executescript(open('schema/DynamicData.sql').read()); c.close()"
-- Column types give the .NET types DB.cs casts to: INTEGER PRIMARY KEY -> long, INT -> int,
-- BOOLEAN -> bool, DATETIME -> DateTime, VARCHAR -> string.
PRAGMA page_size = 512;

create table plates (
    plate_id             INTEGER PRIMARY KEY AUTOINCREMENT,
    description          VARCHAR,
    -- The insert of DB.InsertOrUpdatePlate gives no value; an update stamps local time.
    changed              DATETIME NOT NULL DEFAULT (datetime('now', 'localtime')),
    device_result_folder VARCHAR,
    archive_file_name    VARCHAR,
    method               VARCHAR
);

create table cells (
    cell_id             INTEGER PRIMARY KEY AUTOINCREMENT,
    plate_id            INT NOT NULL REFERENCES plates (plate_id),
    row                 INT NOT NULL,
    column              INT NOT NULL,
    calibration_type_id INT,
    is_calibrator       BOOLEAN NOT NULL DEFAULT 0,
    sample              VARCHAR,
    cell_state_id       INT NOT NULL DEFAULT 0
);

-- DB.SetAppParameterValue only updates, so every name the program sets has its row here.
-- NULL means not set: AppSettings then falls back to its defaults.
create table application_settings (
    name  VARCHAR PRIMARY KEY,
    value VARCHAR
);

insert into application_settings (name, value) values ('path_to_archive', NULL);
insert into application_settings (name, value) values ('plate_tab_direction', NULL);
insert into application_settings (name, value) values ('active_plate_id', NULL);
insert into application_settings (name, value) values ('current_calibrator_type', NULL);
insert into application_settings (name, value) values ('current_calibrator_date', NULL);

VACUUM;
