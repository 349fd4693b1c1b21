-- Sample data for the database tests.
CREATE OR REPLACE TABLE Employees (
  EmployeeID INT NOT NULL PRIMARY KEY,
  LastName VARCHAR(50),
  HireDate DATETIME,
  Salary DECIMAL(10, 2)
);
CREATE OR REPLACE VIEW EmployeeNames AS SELECT EmployeeID, LastName FROM Employees;
DELETE FROM CFieldsProperty;
DELETE FROM CFieldsTable;
DELETE FROM CFieldsValueList;
INSERT INTO CFieldsTable VALUES (1, 'Employees', '1.0.0.3');
INSERT INTO CFieldsProperty VALUES (3, 1, 'Nickname', 'string'), (7, 1, 'Age', 'int');
