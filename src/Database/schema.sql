-- The custom-fields tables and the two procedures that CommonGenerator calls (MariaDB).
-- Safe to load again: tables are kept, procedures replaced.

CREATE TABLE IF NOT EXISTS CFieldsTable (
  PKTable INT NOT NULL PRIMARY KEY,
  TableName VARCHAR(128) NOT NULL,
  DllVersion VARCHAR(32) NOT NULL
);

CREATE TABLE IF NOT EXISTS CFieldsTableColumn (
  PKColumn INT NOT NULL PRIMARY KEY
);

CREATE TABLE IF NOT EXISTS CFieldsProperty (
  PKProperty INT NOT NULL PRIMARY KEY,
  PKTable INT NOT NULL REFERENCES CFieldsTable (PKTable),
  PropertyName VARCHAR(128) NOT NULL,
  PropertyType VARCHAR(64) NOT NULL
);

CREATE TABLE IF NOT EXISTS CFieldsPropertyList (
  PKPropertyList INT NOT NULL PRIMARY KEY
);

CREATE TABLE IF NOT EXISTS CFieldsValueList (
  PKValueList INT NOT NULL PRIMARY KEY
);

DELIMITER //

-- <table name="..."><column name="..." type="..." primary_key="1|0"/>...</table>; no row for an
-- unknown table.
CREATE OR REPLACE PROCEDURE GetTableColumnsXML(IN pTableName VARCHAR(128))
BEGIN
  SELECT CONCAT('<table name="', TABLE_NAME, '">',
    GROUP_CONCAT(CONCAT('<column name="', COLUMN_NAME, '" type="', DATA_TYPE,
      '" primary_key="', IF(COLUMN_KEY = 'PRI', '1', '0'), '"/>') ORDER BY ORDINAL_POSITION SEPARATOR ''),
    '</table>') AS TableXML
  FROM INFORMATION_SCHEMA.COLUMNS
  WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = pTableName
  GROUP BY TABLE_NAME;
END //

-- <table name="..." dll_version="..."><property name="..." type="..."/>...</table>; no row for a
-- table without an entry in CFieldsTable.
CREATE OR REPLACE PROCEDURE GetTableCustomFieldsXML(IN pTableName VARCHAR(128))
BEGIN
  SELECT CONCAT('<table name="', t.TableName, '" dll_version="', t.DllVersion, '">',
    IFNULL(GROUP_CONCAT(CONCAT('<property name="', p.PropertyName, '" type="', p.PropertyType, '"/>')
      ORDER BY p.PKProperty SEPARATOR ''), ''),
    '</table>') AS TableXML
  FROM CFieldsTable t LEFT JOIN CFieldsProperty p ON p.PKTable = t.PKTable
  WHERE t.TableName = pTableName
  GROUP BY t.PKTable, t.TableName, t.DllVersion;
END //

DELIMITER ;
