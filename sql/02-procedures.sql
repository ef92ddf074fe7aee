-- Stored procedures under the names the DAL calls, written for the SQL Server stand-in's MariaDB.
-- Parameter names are the callers' (without '@'); new ids come back as INT, flags as BOOLEAN (bit).
DELIMITER //

CREATE PROCEDURE DataLoader.InsertFileAudit(IN filepath VARCHAR(500), IN source VARCHAR(100))
BEGIN
  DECLARE new_id INT;
  INSERT INTO DataLoader.FileAudit (fa_filepath, fa_source, fa_started) VALUES (filepath, source, NOW());
  SET new_id = LAST_INSERT_ID();
  SELECT new_id AS fa_id;
END //

CREATE PROCEDURE DataLoader.UpdateFileAudit(IN fileid INT, IN report TEXT, IN result TINYINT UNSIGNED)
BEGIN
  UPDATE DataLoader.FileAudit SET fa_finished = NOW(), fa_result = result, fa_report = report WHERE fa_id = fileid;
END //

CREATE PROCEDURE DataLoader.InsertPropertyAudit(IN propid INT, IN firmid INT, IN branchid INT, IN propertyid INT,
  IN orgpropertyid VARCHAR(50), IN dbtype TINYINT UNSIGNED, IN fileid INT, IN action TINYINT UNSIGNED)
BEGIN
  INSERT INTO DataLoader.PropertyAudit (pa_fileid, pa_propid, pa_firmid, pa_branchid, pa_propertyid, pa_orgpropertyid, pa_dbtype, pa_action, pa_date)
  VALUES (fileid, propid, firmid, branchid, propertyid, orgpropertyid, dbtype, action, NOW());
END //

CREATE PROCEDURE ImageCopyService.GetClientEmailReportDetails(IN ClientId INT)
BEGIN
  SELECT cl_name, cl_address, cl_postcode FROM dbo.Clients WHERE cl_ClientID = ClientId;
END //

CREATE PROCEDURE ImageCopyService.GetPropertyEmailReportDetails(IN PropId INT)
BEGIN
  SELECT prop_street, prop_town, prop_county, prop_postcode FROM dbo.property WHERE prop_id = PropId;
END //

CREATE PROCEDURE ImageCopyService.GetPropertyDeletedEmailReportDetails(IN PropId INT)
BEGIN
  SELECT prop_street, prop_town, prop_county, prop_postcode FROM dbo.PropertyDeleted WHERE prop_id = PropId;
END //

CREATE PROCEDURE ImageCopyService.UpdateClientLastUploadDate(IN ClientId INT)
BEGIN
  UPDATE dbo.Clients SET cl_LastUploadDate = NOW() WHERE cl_ClientID = ClientId;
END //

CREATE PROCEDURE ImageCopyService.GetEmailUploadReportFlag(IN ClientId INT)
BEGIN
  SELECT cl_EmailUploadReport FROM dbo.Clients WHERE cl_ClientID = ClientId;
END //

CREATE PROCEDURE ImageCopyService.GetClientEmailAddress(IN ClientId INT)
BEGIN
  SELECT cl_EmailUploadReportTo FROM dbo.Clients WHERE cl_ClientID = ClientId;
END //

CREATE PROCEDURE ImageCopyService.GetFilesV4(IN PropId INT)
BEGIN
  SELECT file_id AS File_Id, file_url AS File_Url, file_type AS File_Type, file_index AS File_Index,
    file_caption AS File_Caption, file_updated AS File_Updated, file_propid AS File_PropId, file_scale AS File_Scale
  FROM dbo.MasterFiles WHERE file_propid = PropId ORDER BY file_index, file_scale;
END //

CREATE PROCEDURE ImageCopyService.InsertFile(IN propid INT, IN url VARCHAR(500), IN type INT, IN `index` INT, IN caption VARCHAR(50))
BEGIN
  DECLARE new_id INT;
  INSERT INTO dbo.MasterFiles (file_propid, file_url, file_type, file_index, file_caption, file_updated)
  VALUES (propid, url, type, `index`, IFNULL(caption, ''), NOW());
  SET new_id = LAST_INSERT_ID();
  SELECT new_id AS file_id;
END //

CREATE PROCEDURE ImageCopyService.UpdateFileV4(IN FileId INT, IN `index` INT, IN type INT, IN caption VARCHAR(50))
BEGIN
  UPDATE dbo.MasterFiles SET file_index = `index`, file_type = type, file_caption = IFNULL(caption, ''), file_updated = NOW()
  WHERE file_id = FileId;
END //

CREATE PROCEDURE ImageCopyService.GetMasterFilesForScale(IN PropId INT, IN Scale INT)
BEGIN
  SELECT file_id AS File_Id, file_propid AS File_PropId, file_url AS File_Url, file_type AS File_Type,
    file_index AS File_Index, file_caption AS File_Caption, file_updated AS File_Updated, file_scale AS File_Scale,
    file_crc32, file_mediaupdated AS File_MediaUpdated, file_sha1 AS File_Sha1, file_height AS File_height,
    file_width, file_storageurl, file_originalfilename
  FROM dbo.MasterFiles WHERE file_propid = PropId AND file_scale = Scale ORDER BY file_index;
END //

CREATE PROCEDURE ImageCopyService.InsertMasterFile(IN PropId INT, IN Url VARCHAR(500), IN Type INT, IN `Index` INT,
  IN Caption VARCHAR(50), IN CRC32 INT, IN Scale INT, IN SHA1 VARCHAR(40), IN Height INT, IN Width INT,
  IN OriginalFileName VARCHAR(255), IN Bytes BIGINT)
BEGIN
  DECLARE new_id INT;
  INSERT INTO dbo.MasterFiles (file_propid, file_url, file_type, file_index, file_caption, file_updated, file_scale,
    file_crc32, file_mediaupdated, file_sha1, file_height, file_width, file_originalfilename, file_bytes)
  VALUES (PropId, Url, Type, `Index`, IFNULL(Caption, ''), NOW(), Scale, CRC32, NOW(), SHA1, Height, Width, OriginalFileName, Bytes);
  SET new_id = LAST_INSERT_ID();
  SELECT new_id AS file_id;
END //

CREATE PROCEDURE ImageCopyService.UpdateMasterFile(IN Id INT, IN Type INT, IN `Index` INT, IN Caption VARCHAR(50),
  IN CRC32 INT, IN Updated DATETIME, IN Scale INT, IN SHA1 VARCHAR(40), IN Height INT, IN Width INT,
  IN OriginalFileName VARCHAR(255), IN Bytes BIGINT)
BEGIN
  UPDATE dbo.MasterFiles SET file_type = Type, file_index = `Index`, file_caption = IFNULL(Caption, ''), file_crc32 = CRC32,
    file_updated = Updated, file_scale = Scale, file_sha1 = SHA1, file_height = Height, file_width = Width,
    file_originalfilename = OriginalFileName, file_bytes = Bytes, file_mediaupdated = NOW()
  WHERE file_id = Id;
END //

CREATE PROCEDURE ImageCopyService.DeleteMasterFile(IN id INT)
BEGIN
  DELETE FROM dbo.MasterFiles WHERE file_id = id;
END //

CREATE PROCEDURE ImageCopyService.GetPortalPerProperty(IN PropId INT)
BEGIN
  SELECT ppp_feedguid AS FeedGuid FROM dbo.PortalPerProperty WHERE ppp_propid = PropId;
END //

CREATE PROCEDURE ImageCopyService.InsertPortalPerProperty(IN PropId INT, IN FeedGuid CHAR(36), IN Who VARCHAR(50))
BEGIN
  INSERT IGNORE INTO dbo.PortalPerProperty (ppp_propid, ppp_feedguid, ppp_who, ppp_added) VALUES (PropId, FeedGuid, Who, NOW());
END //

CREATE PROCEDURE ImageCopyService.DeletePortalPerProperty(IN PropId INT, IN FeedGuid CHAR(36))
BEGIN
  DELETE FROM dbo.PortalPerProperty WHERE ppp_propid = PropId AND ppp_feedguid = FeedGuid;
END //

CREATE PROCEDURE ImageCopyService.DeleteAllPortalPerProperty(IN PropId INT)
BEGIN
  DELETE FROM dbo.PortalPerProperty WHERE ppp_propid = PropId;
END //

-- Columns in the order Rooms.GetRooms reads them: 0 id, 1 index (tinyint), 2 description, 3 name,
-- 4 imperial, 5 metric, 7 dimensions, 8 propid, 10 file reference (int), 11 type (tinyint).
CREATE PROCEDURE ImageCopyService.GetRooms(IN propid INT)
BEGIN
  SELECT room_id, room_index, room_description, room_name, room_imperial, room_metric, room_created,
    room_dimensions, room_propid, room_updated, room_fileref, room_type
  FROM dbo.Rooms WHERE room_propid = propid ORDER BY room_index;
END //

CREATE PROCEDURE ImageCopyService.InsertRoom(IN rmindex TINYINT UNSIGNED, IN rmname VARCHAR(255), IN rmimperial VARCHAR(50),
  IN rmmetric VARCHAR(50), IN rmdimensions VARCHAR(50), IN rmdescription TEXT, IN rmpropid INT,
  IN rmfileref TINYINT UNSIGNED, IN rmtype TINYINT UNSIGNED)
BEGIN
  INSERT INTO dbo.Rooms (room_propid, room_index, room_name, room_imperial, room_metric, room_dimensions,
    room_description, room_fileref, room_type, room_created, room_updated)
  VALUES (rmpropid, rmindex, rmname, rmimperial, rmmetric, rmdimensions, rmdescription, rmfileref, rmtype, NOW(), NOW());
END //

CREATE PROCEDURE ImageCopyService.UpdateRoom(IN rmindex TINYINT UNSIGNED, IN rmname VARCHAR(255), IN rmimperial VARCHAR(50),
  IN rmmetric VARCHAR(50), IN rmdimensions VARCHAR(50), IN rmdescription TEXT, IN rmpropid INT,
  IN rmfileref TINYINT UNSIGNED, IN rmtype TINYINT UNSIGNED)
BEGIN
  UPDATE dbo.Rooms SET room_name = rmname, room_imperial = rmimperial, room_metric = rmmetric,
    room_dimensions = rmdimensions, room_description = rmdescription, room_fileref = rmfileref,
    room_type = rmtype, room_updated = NOW()
  WHERE room_propid = rmpropid AND room_index = rmindex;
END //

CREATE PROCEDURE ImageCopyService.DeleteRoom(IN id INT)
BEGIN
  DELETE FROM dbo.Rooms WHERE room_id = id;
END //

CREATE PROCEDURE ImageCopyService.GetPropertyIds(IN ClientID INT, IN dbid INT)
BEGIN
  SELECT prop_id FROM dbo.property WHERE prop_Clientid = ClientID AND prop_dbtype = dbid;
END //

CREATE PROCEDURE ImageCopyService.SelectPropertyFromDeleted(IN FirmId INT, IN BranchId SMALLINT, IN SystemId CHAR(1), IN PropertyId INT)
BEGIN
  SELECT prop_id, prop_clientid FROM dbo.PropertyDeleted
  WHERE prop_firmid = FirmId AND prop_branchid = BranchId AND prop_systemid = SystemId AND prop_propertyid = PropertyId;
END //

CREATE PROCEDURE ImageCopyService.DeleteRecoveredProperty(IN Id INT)
BEGIN
  DELETE FROM dbo.PropertyDeleted WHERE prop_id = Id;
END //

-- Columns 0 to 102 in the order PropertyImport.GetProperty reads them.
CREATE PROCEDURE ImageCopyService.GetPropertyRM(IN propid INT)
BEGIN
  SELECT prop_Name, prop_street, prop_town, prop_county, prop_postcode, prop_locality, prop_price, prop_PCMPrice,
    prop_pricequalifier, prop_bedrooms, prop_receptions, prop_proptype, prop_description, prop_imagefilename1,
    prop_dbtype, prop_status, prop_agentstatus, prop_agentlocn, prop_Clientid, prop_detailsheet, prop_inetref,
    prop_solexwebcode, prop_Bullet1, prop_Bullet2, prop_Bullet3, prop_Bullet4, prop_Bullet5, prop_Bullet6,
    prop_Bullet7, prop_Bullet8, prop_Bullet9, prop_Bullet10, prop_propertyid, prop_SystemID, prop_easting,
    prop_rmtype, prop_rmqualifier, prop_showprice, prop_eecurrent, prop_eepotential, prop_eicurrent,
    prop_eipotential, prop_locn1, prop_availdate, prop_furnished, prop_displayaddress, prop_class, prop_commrent,
    prop_metminarea, prop_metarea, prop_Impminarea, prop_imparea, prop_premium, prop_servicecharge,
    prop_ratesvalue, prop_bathrooms, prop_proptype2, prop_northing, prop_deposit, prop_rmrentaltype,
    prop_userfield1, prop_userfield2, prop_locn2, prop_locn3, prop_SoldDate, prop_LeaseEnd, prop_Instructed,
    prop_SoldPrice, prop_Parking, prop_Garden, IFNULL(prop_GroundRent, '') AS prop_GroundRent,
    IFNULL(prop_LonResCommission, '') AS prop_LonResCommission, prop_firmid, prop_branchid, prop_minhectares,
    prop_minacres, prop_hectares, prop_acres, prop_areaunit, prop_businessforsale, prop_priceperunit,
    prop_commclass1, prop_commclass2, prop_commclass3, prop_commclass4, prop_commclass5, prop_commclass6,
    prop_priceperannum, prop_pricequarterly, prop_letrentfrequency, prop_commtranstype, prop_longitude,
    prop_latitude, prop_povlongitude, prop_povlatitude, prop_povheading, prop_povpitch, prop_povzoom,
    prop_rentalfees, prop_permanentgeocode, prop_landarea, prop_landareaunit, prop_newbuild
  FROM dbo.property WHERE prop_id = propid;
END //

-- Removes the listing's external file entries and returns those that remain.
CREATE PROCEDURE ImageCopyService.DeleteExternalFilesForProperty(IN PropId INT)
BEGIN
  DELETE FROM dbo.ExternalFiles WHERE file_propid = PropId;
  SELECT file_id, file_url, file_type, filenamepath FROM dbo.ExternalFiles WHERE file_propid = PropId;
END //

-- Queues a listing change; returns true when the same change is already queued (the duplicate is
-- rejected) and false when it was queued now.
CREATE PROCEDURE ImageCopyService.QueueRtdChange(IN PropId INT, IN `Delete` BOOLEAN)
BEGIN
  DECLARE duplicate BOOLEAN DEFAULT FALSE;
  IF EXISTS (SELECT 1 FROM dbo.RtdQueue WHERE q_propid = PropId AND q_delete = `Delete`) THEN
    SET duplicate = TRUE;
  ELSE
    INSERT INTO dbo.RtdQueue (q_propid, q_delete, q_queued) VALUES (PropId, `Delete`, NOW());
  END IF;
  SELECT duplicate AS queued;
END //

-- The listing's position: degrees stored as millionths (as PropertyImport stores them) and grid metres.
CREATE PROCEDURE ImageCopyService.UpdateGeocode(IN PropId INT, IN longitude DOUBLE, IN latitude DOUBLE, IN easting INT, IN northing INT)
BEGIN
  UPDATE dbo.property SET prop_longitude = TRUNCATE(longitude * 1000000, 0), prop_latitude = TRUNCATE(latitude * 1000000, 0),
    prop_easting = easting, prop_northing = northing
  WHERE prop_id = PropId;
END //

-- Keeps the deleted listing's key where SelectPropertyFromDeleted finds it, then removes the listing
-- with its rooms and files.
CREATE PROCEDURE dbo.DeleteProperty(IN prop INT)
BEGIN
  REPLACE INTO dbo.PropertyDeleted (prop_id, prop_clientid, prop_firmid, prop_branchid, prop_systemid, prop_propertyid,
    prop_dbtype, prop_street, prop_town, prop_county, prop_postcode, prop_deleted)
  SELECT prop_id, prop_Clientid, prop_firmid, prop_branchid, prop_SystemID, prop_propertyid, prop_dbtype,
    prop_street, prop_town, prop_county, prop_postcode, NOW()
  FROM dbo.property WHERE prop_id = prop;
  DELETE FROM dbo.Rooms WHERE room_propid = prop;
  DELETE FROM dbo.MasterFiles WHERE file_propid = prop;
  DELETE FROM dbo.property WHERE prop_id = prop;
END //

CREATE PROCEDURE dbo.AuditPropertyChange(IN PropId INT, IN DBtype INT, IN Status INT, IN changetype INT, IN price INT,
  IN pricepcm INT, IN pricequarterly INT, IN priceperannum INT, IN priceperiod INT, IN auditdate DATETIME)
BEGIN
  DECLARE new_id INT;
  INSERT INTO dbo.PropertyChangeAudit (pca_propid, pca_dbtype, pca_status, pca_changetype, pca_price, pca_pricepcm,
    pca_pricequarterly, pca_priceperannum, pca_priceperiod, pca_auditdate)
  VALUES (PropId, DBtype, Status, changetype, price, pricepcm, pricequarterly, priceperannum, priceperiod, auditdate);
  SET new_id = LAST_INSERT_ID();
  SELECT new_id AS pca_id;
END //

DELIMITER ;
