-- Postcode table of the postcode library stand-in (PostcodeDb.cs), for the SQL Server stand-in's MariaDB.
CREATE TABLE IF NOT EXISTS dbo.Postcodes (
  pc_postcode VARCHAR(9) NOT NULL PRIMARY KEY,
  pc_street VARCHAR(100) NOT NULL DEFAULT '',
  pc_town VARCHAR(100) NOT NULL DEFAULT ''
);
