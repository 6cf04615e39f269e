-- The table that the cloud stand-in's stored queries (stubs/Cloud/data/queries.json) work on.
DROP TABLE IF EXISTS items;
CREATE TABLE items (id integer PRIMARY KEY, name text NOT NULL, qty integer);
INSERT INTO items VALUES (1, 'apple', 10), (2, 'pear', 20), (3, 'plum', 30), (4, 'fig', 40);
