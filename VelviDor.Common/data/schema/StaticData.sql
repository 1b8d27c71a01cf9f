-- StaticData.db: calibration types and the technical details of the installation.
-- Built from this file (run in VelviDor.Common/data):
--   python3 -c "import sqlite3; c = sqlite3.connect('StaticData.db'); c.executescript(open('schema/StaticData.sql').read()); c.close()"
-- Column types give the .NET types DB.cs casts to: INT -> int, VARCHAR -> string.
PRAGMA page_size = 512;

create table Calibration_Types (
    calibration_type_id INT PRIMARY KEY,
    name                VARCHAR NOT NULL
);

-- Id 1 is the bacterial standard; DB.CalibrationTypes shows it under Resources.BacStandard.
insert into Calibration_Types (calibration_type_id, name) values (1, 'Bacterial standard');

-- One row. DB.GetDbVersion reads version as int; GetStringParamFromStaticDB and
-- GetCalibratorParamFromStaticDB read the other columns as text.
create table Technical_Information (
    version      INT NOT NULL,
    version_date VARCHAR,
    date_from    VARCHAR,
    date_to      VARCHAR,
    token        VARCHAR,
    calib        VARCHAR,
    lang         VARCHAR,
    calser       VARCHAR,
    calexp       VARCHAR
);

insert into Technical_Information (version, version_date, date_from, date_to, token, calib, lang, calser, calexp)
values (1, '01.08.2026', '01.08.2026', '31.12.2099', '', '', 'en', 'BS-0001', '31.12.2027');

VACUUM;
