-- The client of the sample feed's branch (firm 1001, branch 1): its upload report goes by e-mail. Load it
-- with `stubs/SqlServer/start examples/sample-clients.sql`.
INSERT INTO dbo.Clients (cl_ClientID, cl_RightMoveID, cl_FirmId, cl_BranchID, cl_name, cl_address, cl_postcode,
  cl_EmailUploadReport, cl_EmailUploadReportTo)
VALUES (1001, 0, 1001, 1, 'Sample Estates', '1 Cathedral Yard, Exeter', 'EX1 1HB', 1, 'reports@sample-estates.example');
INSERT INTO dbo.searchparameters (sp_clientid, sp_dbtype) VALUES (1001, 1);
INSERT INTO dbo.Postcodes (pc_postcode, pc_street, pc_town) VALUES ('EX1 1AA', 'High Street', 'Exeter');
