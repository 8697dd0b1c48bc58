-- Example data for the SQL Server stand-in, in SQLite's dialect: the tables of one cluster's
-- database that the monitor reads. Times are relative to the moment the stand-in loads it.
CREATE TABLE ImageData (ReqId INTEGER, SeqNumber INTEGER, ScannerID TEXT, ScanTime TEXT, ViewTime TEXT,
                        CdWriteTime TEXT, ZipName TEXT, SentToSystem INTEGER);
CREATE TABLE RemoteImage (SeqNumber INTEGER);
CREATE TABLE Workstations (Id INTEGER PRIMARY KEY, ScannerID TEXT, ScannerRoleId INTEGER, LicenseCode TEXT);
INSERT INTO Workstations (ScannerID, ScannerRoleId) VALUES ('SCAN1', 0), ('SCAN2', 1);
INSERT INTO ImageData VALUES
  (1, 1, 'SCAN1', datetime('now', 'localtime', '-300 seconds'), NULL, NULL, NULL, 0),
  (2, 2, 'SCAN1', datetime('now', 'localtime', '-120 seconds'), datetime('now', 'localtime'), NULL, NULL, 0),
  (3, 3, 'SCAN2', datetime('now', 'localtime', '-60 seconds'), NULL, NULL, NULL, 0),
  (4, 4, 'SCAN2', datetime('now', 'localtime', '-900 seconds'), NULL, datetime('now', 'localtime'), NULL, 0),
  (5, 5, 'SCAN1', datetime('now', 'localtime', '-900 seconds'), NULL, NULL, 'batch5.zip', 1),
  (6, 6, 'SCAN2', datetime('now', 'localtime', '-30 seconds'), NULL, NULL, NULL, 0);
INSERT INTO RemoteImage VALUES (6);
