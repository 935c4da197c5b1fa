-- Stand-in for the model repository's tables, which the modelling tool normally makes: only
-- the columns that the service's SQL names. Runs unchanged on PostgreSQL and MariaDB.
CREATE TABLE IF NOT EXISTS t_object (
  Object_ID INTEGER NOT NULL PRIMARY KEY,
  ea_guid VARCHAR(40),
  Name VARCHAR(255),
  Stereotype VARCHAR(255),
  ParentID INTEGER
);
CREATE TABLE IF NOT EXISTS t_objectproperties (
  Object_ID INTEGER NOT NULL,
  Property VARCHAR(255),
  Value VARCHAR(255)
);
CREATE TABLE IF NOT EXISTS t_connector (
  Start_Object_ID INTEGER NOT NULL,
  End_Object_ID INTEGER NOT NULL
);
