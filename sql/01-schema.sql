-- The DataLoader database, written for the SQL Server stand-in's MariaDB: each T-SQL schema is a
-- database. tinyint columns are TINYINT UNSIGNED, bit columns BOOLEAN, money DECIMAL(19,4).
CREATE DATABASE IF NOT EXISTS dbo;
CREATE DATABASE IF NOT EXISTS ImageCopyService;
CREATE DATABASE IF NOT EXISTS DataLoader;

CREATE TABLE dbo.property (
  prop_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  prop_Name VARCHAR(50) NOT NULL DEFAULT '',
  prop_street VARCHAR(50) NOT NULL DEFAULT '',
  prop_town VARCHAR(50) NOT NULL DEFAULT '',
  prop_county VARCHAR(50) NOT NULL DEFAULT '',
  prop_postcode VARCHAR(9) NOT NULL DEFAULT '',
  prop_availdate DATETIME NULL,
  prop_locality VARCHAR(150) NOT NULL DEFAULT '',
  prop_agentlocn VARCHAR(100) NOT NULL DEFAULT '',
  prop_price INT NOT NULL DEFAULT 0,
  prop_status TINYINT UNSIGNED NOT NULL DEFAULT 0,
  prop_agentstatus VARCHAR(30) NOT NULL DEFAULT '',
  prop_pricequalifier VARCHAR(30) NOT NULL DEFAULT '',
  prop_commrent VARCHAR(30) NOT NULL DEFAULT '',
  prop_premium VARCHAR(30) NOT NULL DEFAULT '',
  prop_servicecharge VARCHAR(30) NOT NULL DEFAULT '',
  prop_ratesvalue VARCHAR(30) NOT NULL DEFAULT '',
  prop_proptype VARCHAR(50) NOT NULL DEFAULT '',
  prop_proptype2 VARCHAR(50) NOT NULL DEFAULT '',
  prop_bedrooms SMALLINT NOT NULL DEFAULT 0,
  prop_receptions SMALLINT NOT NULL DEFAULT 0,
  prop_metminarea INT NOT NULL DEFAULT 0,
  prop_metarea INT NOT NULL DEFAULT 0,
  prop_Impminarea INT NOT NULL DEFAULT 0,
  prop_imparea INT NOT NULL DEFAULT 0,
  prop_description TEXT NOT NULL,
  prop_Clientid INT NOT NULL DEFAULT 0,
  prop_firmid INT NOT NULL,
  prop_branchid SMALLINT NOT NULL,
  prop_dbtype TINYINT UNSIGNED NOT NULL,
  prop_propertyid INT NOT NULL,
  prop_Bullet1 VARCHAR(50) NOT NULL DEFAULT '',
  prop_Bullet2 VARCHAR(50) NOT NULL DEFAULT '',
  prop_Bullet3 VARCHAR(50) NOT NULL DEFAULT '',
  prop_Bullet4 VARCHAR(50) NOT NULL DEFAULT '',
  prop_Bullet5 VARCHAR(50) NOT NULL DEFAULT '',
  prop_Bullet6 VARCHAR(50) NOT NULL DEFAULT '',
  prop_Bullet7 VARCHAR(50) NOT NULL DEFAULT '',
  prop_Bullet8 VARCHAR(50) NOT NULL DEFAULT '',
  prop_Bullet9 VARCHAR(50) NOT NULL DEFAULT '',
  prop_Bullet10 VARCHAR(50) NOT NULL DEFAULT '',
  prop_SystemID CHAR(1) NOT NULL,
  prop_Uploaddate DATETIME NOT NULL,
  prop_lastupload DATETIME NULL,
  prop_locn1 SMALLINT NOT NULL DEFAULT 0,
  prop_locn2 SMALLINT NOT NULL DEFAULT 0,
  prop_locn3 SMALLINT NOT NULL DEFAULT 0,
  prop_showprice BOOLEAN NOT NULL DEFAULT 1,
  prop_PCMPrice INT NOT NULL DEFAULT 0,
  prop_rmtype INT NOT NULL DEFAULT 0,
  prop_rmqualifier TINYINT UNSIGNED NOT NULL DEFAULT 0,
  prop_eecurrent TINYINT UNSIGNED NOT NULL DEFAULT 0,
  prop_eepotential TINYINT UNSIGNED NOT NULL DEFAULT 0,
  prop_eicurrent TINYINT UNSIGNED NOT NULL DEFAULT 0,
  prop_eipotential TINYINT UNSIGNED NOT NULL DEFAULT 0,
  prop_SoldDate DATETIME NULL,
  prop_LeaseEnd DATETIME NULL,
  prop_Instructed DATETIME NULL,
  prop_SoldPrice INT NULL,
  prop_Garden BOOLEAN NULL,
  prop_Parking BOOLEAN NULL,
  prop_GroundRent VARCHAR(50) NULL,
  prop_LonResCommission VARCHAR(30) NULL,
  prop_furnished TINYINT UNSIGNED NOT NULL DEFAULT 0,
  prop_imagefilename1 VARCHAR(200) NOT NULL DEFAULT '',
  prop_class VARCHAR(50) NOT NULL DEFAULT '',
  prop_detailsheet VARCHAR(150) NOT NULL DEFAULT '',
  prop_solexwebcode VARCHAR(30) NOT NULL DEFAULT '',
  prop_displayaddress VARCHAR(255) NOT NULL DEFAULT '',
  prop_bathrooms TINYINT UNSIGNED NOT NULL DEFAULT 0,
  prop_userfield1 VARCHAR(150) NOT NULL DEFAULT '',
  prop_userfield2 INT NOT NULL DEFAULT 0,
  prop_inetref VARCHAR(30) NOT NULL DEFAULT '',
  prop_deposit INT NOT NULL DEFAULT 0,
  prop_rmrentaltype TINYINT UNSIGNED NOT NULL DEFAULT 0,
  prop_sourceid TINYINT UNSIGNED NOT NULL DEFAULT 0,
  prop_businessforsale BOOLEAN NOT NULL DEFAULT 0,
  prop_commclass1 VARCHAR(15) NOT NULL DEFAULT '',
  prop_commclass2 VARCHAR(15) NOT NULL DEFAULT '',
  prop_commclass3 VARCHAR(15) NOT NULL DEFAULT '',
  prop_commclass4 VARCHAR(15) NOT NULL DEFAULT '',
  prop_commclass5 VARCHAR(15) NOT NULL DEFAULT '',
  prop_commclass6 VARCHAR(15) NOT NULL DEFAULT '',
  prop_priceperannum INT NULL,
  prop_pricequarterly INT NULL,
  prop_commtranstype TINYINT UNSIGNED NOT NULL DEFAULT 0,
  prop_minhectares DECIMAL(18,4) NULL,
  prop_minacres DECIMAL(18,4) NULL,
  prop_hectares DECIMAL(18,4) NULL,
  prop_acres DECIMAL(18,4) NULL,
  prop_priceperunit DECIMAL(19,4) NULL,
  prop_letrentfrequency INT NULL,
  prop_areaunit TINYINT UNSIGNED NULL,
  prop_longitude INT NOT NULL DEFAULT 0,
  prop_latitude INT NOT NULL DEFAULT 0,
  prop_povlatitude DECIMAL(18,6) NULL,
  prop_povlongitude DECIMAL(18,6) NULL,
  prop_povheading DECIMAL(18,6) NULL,
  prop_povpitch DECIMAL(18,6) NULL,
  prop_povzoom INT NULL,
  prop_permanentgeocode BOOLEAN NOT NULL DEFAULT 0,
  prop_rentalfees TEXT NULL,
  prop_landarea DECIMAL(18,4) NULL,
  prop_landareaunit INT NULL,
  prop_easting INT NOT NULL DEFAULT 0,
  prop_northing INT NOT NULL DEFAULT 0,
  prop_newbuild BOOLEAN NULL,
  UNIQUE KEY property_key (prop_firmid, prop_branchid, prop_propertyid, prop_SystemID)
);

-- Listings removed by dbo.DeleteProperty, kept so that a re-sent listing gets its old id back.
CREATE TABLE dbo.PropertyDeleted (
  prop_id INT NOT NULL PRIMARY KEY,
  prop_clientid INT NOT NULL,
  prop_firmid INT NOT NULL,
  prop_branchid SMALLINT NOT NULL,
  prop_systemid CHAR(1) NOT NULL,
  prop_propertyid INT NOT NULL,
  prop_dbtype TINYINT UNSIGNED NOT NULL,
  prop_street VARCHAR(50) NOT NULL,
  prop_town VARCHAR(50) NOT NULL,
  prop_county VARCHAR(50) NOT NULL,
  prop_postcode VARCHAR(9) NOT NULL,
  prop_deleted DATETIME NOT NULL
);

CREATE TABLE dbo.Clients (
  cl_ClientID INT NOT NULL PRIMARY KEY,
  cl_RightMoveID INT NOT NULL DEFAULT 0,
  cl_FirmId INT NOT NULL,
  cl_BranchID SMALLINT NOT NULL,
  cl_name VARCHAR(100) NOT NULL DEFAULT '',
  cl_address VARCHAR(255) NOT NULL DEFAULT '',
  cl_postcode VARCHAR(9) NOT NULL DEFAULT '',
  cl_EmailUploadReport BOOLEAN NOT NULL DEFAULT 0,
  cl_EmailUploadReportTo VARCHAR(255) NOT NULL DEFAULT '',
  cl_LastUploadDate DATETIME NULL
);

CREATE TABLE dbo.searchparameters (
  sp_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  sp_clientid INT NOT NULL,
  sp_dbtype TINYINT UNSIGNED NOT NULL
);

CREATE TABLE dbo.DbTypes (
  dbtype TINYINT UNSIGNED NOT NULL PRIMARY KEY,
  category VARCHAR(50) NOT NULL,
  region VARCHAR(10) NULL,
  ptype VARCHAR(10) NULL,
  postcodes BOOLEAN NOT NULL DEFAULT 0,
  basecurrency VARCHAR(3) NOT NULL DEFAULT 'GBP'
);

CREATE TABLE dbo.MasterFiles (
  file_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  file_propid INT NOT NULL,
  file_url VARCHAR(500) NOT NULL,
  file_type TINYINT UNSIGNED NOT NULL,
  file_index TINYINT UNSIGNED NOT NULL,
  file_caption VARCHAR(50) NOT NULL DEFAULT '',
  file_updated DATETIME NOT NULL,
  file_scale INT NOT NULL DEFAULT 0,
  file_crc32 INT NOT NULL DEFAULT 0,
  file_mediaupdated DATETIME NULL,
  file_sha1 VARCHAR(40) NULL,
  file_height INT NULL,
  file_width INT NULL,
  file_storageurl VARCHAR(500) NULL,
  file_originalfilename VARCHAR(255) NULL,
  file_bytes BIGINT NULL,
  KEY masterfiles_propid (file_propid)
);

-- Copies of a listing's files on the external image servers.
CREATE TABLE dbo.ExternalFiles (
  file_id INT NOT NULL PRIMARY KEY,
  file_propid INT NOT NULL,
  file_url VARCHAR(500) NOT NULL,
  file_type TINYINT UNSIGNED NOT NULL,
  filenamepath VARCHAR(500) NOT NULL
);

CREATE TABLE dbo.Rooms (
  room_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  room_propid INT NOT NULL,
  room_index TINYINT UNSIGNED NOT NULL,
  room_name VARCHAR(255) NOT NULL DEFAULT '',
  room_imperial VARCHAR(50) NOT NULL DEFAULT '',
  room_metric VARCHAR(50) NOT NULL DEFAULT '',
  room_dimensions VARCHAR(50) NOT NULL DEFAULT '',
  room_description TEXT NOT NULL,
  room_fileref INT NULL,
  room_type TINYINT UNSIGNED NOT NULL DEFAULT 0,
  room_created DATETIME NOT NULL,
  room_updated DATETIME NOT NULL,
  UNIQUE KEY rooms_index (room_propid, room_index)
);

CREATE TABLE dbo.PortalPerProperty (
  ppp_propid INT NOT NULL,
  ppp_feedguid CHAR(36) NOT NULL,
  ppp_who VARCHAR(50) NOT NULL,
  ppp_added DATETIME NOT NULL,
  PRIMARY KEY (ppp_propid, ppp_feedguid)
);

CREATE TABLE dbo.RtdQueue (
  q_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  q_propid INT NOT NULL,
  q_delete BOOLEAN NOT NULL,
  q_queued DATETIME NOT NULL
);

CREATE TABLE dbo.PropertyChangeAudit (
  pca_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  pca_propid INT NOT NULL,
  pca_dbtype INT NOT NULL,
  pca_status INT NULL,
  pca_changetype INT NOT NULL,
  pca_price INT NULL,
  pca_pricepcm INT NULL,
  pca_pricequarterly INT NULL,
  pca_priceperannum INT NULL,
  pca_priceperiod INT NULL,
  pca_auditdate DATETIME NOT NULL
);

CREATE TABLE DataLoader.FileAudit (
  fa_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  fa_filepath VARCHAR(500) NOT NULL,
  fa_source VARCHAR(100) NOT NULL,
  fa_started DATETIME NOT NULL,
  fa_finished DATETIME NULL,
  fa_result TINYINT UNSIGNED NULL,
  fa_report TEXT NULL
);

CREATE TABLE DataLoader.PropertyAudit (
  pa_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  pa_fileid INT NOT NULL,
  pa_propid INT NULL,
  pa_firmid INT NOT NULL,
  pa_branchid INT NOT NULL,
  pa_propertyid INT NOT NULL,
  pa_orgpropertyid VARCHAR(50) NULL,
  pa_dbtype TINYINT UNSIGNED NOT NULL,
  pa_action TINYINT UNSIGNED NOT NULL,
  pa_date DATETIME NOT NULL
);
