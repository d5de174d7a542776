-- Stand-in for SQL Server: sample database 'sales', its rows and catalogue rows.
CREATE TABLE orders (order_id INTEGER PRIMARY KEY, customer TEXT, amount REAL);
INSERT INTO orders VALUES (1, 'Ando', 120.5), (2, 'Baba', 80.0), (3, 'Chiba', 42.25);
CREATE TABLE customers (customer TEXT PRIMARY KEY, city TEXT);
INSERT INTO customers VALUES ('Ando', 'Osaka'), ('Baba', 'Kobe'), ('Chiba', 'Nara');
CREATE TABLE sys_database_files (name TEXT, type INTEGER, type_desc TEXT, state INTEGER, state_desc TEXT, size INTEGER, max_size INTEGER, growth INTEGER, physical_name TEXT);
INSERT INTO sys_database_files VALUES ('sales', 0, 'ROWS', 0, 'ONLINE', 1024, -1, 128, 'sales.mdf'), ('sales_log', 1, 'LOG', 0, 'ONLINE', 1024, 268435456, 10, 'sales_log.ldf');
CREATE TABLE sys_objects (object_id INTEGER, name TEXT, type TEXT);
INSERT INTO sys_objects VALUES (901, 'orders', 'U'), (902, 'customers', 'U');
CREATE TABLE sys_dm_db_partition_stats (object_id INTEGER, index_id INTEGER, row_count INTEGER, reserved_page_count INTEGER, used_page_count INTEGER);
INSERT INTO sys_dm_db_partition_stats VALUES (901, 1, 3, 16, 10), (902, 1, 3, 8, 4);
CREATE TABLE database_properties (name TEXT, property TEXT, value TEXT);
INSERT INTO database_properties VALUES ('sales', 'Edition', 'Standard'), ('sales', 'MaxSizeInBytes', '268435456');
