-- Stand-in for SQL Server: sample database 'stock', its rows and catalogue rows.
CREATE TABLE items (item_id INTEGER PRIMARY KEY, name TEXT, quantity INTEGER);
INSERT INTO items VALUES (1, 'bolt', 500), (2, 'nut', 800);
CREATE TABLE sys_database_files (name TEXT, type INTEGER, type_desc TEXT, state INTEGER, state_desc TEXT, size INTEGER, max_size INTEGER, growth INTEGER, physical_name TEXT);
INSERT INTO sys_database_files VALUES ('stock', 0, 'ROWS', 0, 'ONLINE', 512, 2048, 128, 'stock.mdf'), ('stock_log', 1, 'LOG', 0, 'ONLINE', 256, -1, 10, 'stock_log.ldf');
CREATE TABLE sys_objects (object_id INTEGER, name TEXT, type TEXT);
INSERT INTO sys_objects VALUES (801, 'items', 'U');
CREATE TABLE sys_dm_db_partition_stats (object_id INTEGER, index_id INTEGER, row_count INTEGER, reserved_page_count INTEGER, used_page_count INTEGER);
INSERT INTO sys_dm_db_partition_stats VALUES (801, 1, 2, 24, 12);
CREATE TABLE database_properties (name TEXT, property TEXT, value TEXT);
INSERT INTO database_properties VALUES ('stock', 'Edition', 'Basic'), ('stock', 'MaxSizeInBytes', '2147483648');
