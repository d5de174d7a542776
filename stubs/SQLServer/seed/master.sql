-- Stand-in for SQL Server: sample master. DBCC SQLPERF(LOGSPACE) reads this table.
CREATE TABLE sqlperf_logspace (database_name TEXT, log_size_mb REAL, log_space_used_percent REAL, status INTEGER);
INSERT INTO sqlperf_logspace VALUES ('master', 2.0, 40.0, 0), ('sales', 8.0, 25.0, 0), ('stock', 4.0, 50.0, 0);
