-- Example data: two fact tables (Encounter, Payment), their dimensions, a diagnosis bridge table,
-- and the platform's metadata rows that describe them.
CREATE TABLE Department (DepartmentId INT NOT NULL PRIMARY KEY, Name NVARCHAR(100) NOT NULL);
CREATE TABLE Provider (ProviderId INT NOT NULL PRIMARY KEY, Name NVARCHAR(100) NOT NULL, DepartmentId INT NOT NULL);
CREATE TABLE Diagnosis (DiagnosisId INT NOT NULL PRIMARY KEY, Code NVARCHAR(10) NOT NULL);
CREATE TABLE Encounter (EncounterId INT NOT NULL PRIMARY KEY, ServiceDate DATE NOT NULL, DepartmentId INT NOT NULL, ProviderId INT NULL, Charge INT NOT NULL, Note NVARCHAR(400) NULL);
CREATE TABLE EncounterDiagnosis (EncounterDiagnosisId INT NOT NULL PRIMARY KEY, EncounterId INT NOT NULL, DiagnosisId INT NOT NULL);
CREATE TABLE Payment (PaymentId INT NOT NULL PRIMARY KEY, PaymentDate DATE NOT NULL, DepartmentId INT NOT NULL, Amount INT NOT NULL);

INSERT INTO Department VALUES (1, 'Cardiology'), (2, 'Oncology'), (3, 'Radiology'), (4, 'Pediatrics');
INSERT INTO Provider VALUES (1, 'Dr Adams', 1), (2, 'Dr Baker', 1), (3, 'Dr Chen', 2), (4, 'Dr Diaz', 3), (5, 'Dr Evans', 4);
INSERT INTO Diagnosis VALUES (1, 'I10'), (2, 'E11'), (3, 'J45');
INSERT INTO Encounter VALUES
    (1, '2026-01-05', 1, 1, 100, 'chest pain follow up'),
    (2, '2026-01-20', 1, 2, 250, 'stress test'),
    (3, '2026-02-03', 2, 3, 400, 'chemotherapy cycle 1'),
    (4, '2026-02-14', 2, 3, 300, 'chemotherapy cycle 2'),
    (5, '2026-02-28', 3, 4, 150, 'chest x-ray'),
    (6, '2026-03-10', 1, 1, 200, 'echocardiogram'),
    (7, '2026-03-15', 4, 5, 50, 'well child visit'),
    (8, '2026-04-02', 2, 3, 500, 'chemotherapy cycle 3'),
    (9, '2025-12-30', 1, 2, 75, 'blood pressure check'),
    (10, '2026-03-31', 3, NULL, 120, 'walk-in ultrasound');
INSERT INTO EncounterDiagnosis VALUES (1, 1, 1), (2, 1, 2), (3, 2, 1), (4, 3, 2), (5, 6, 1), (6, 6, 2), (7, 7, 3), (8, 10, 1);
INSERT INTO Payment VALUES (1, '2026-01-10', 1, 80), (2, '2026-02-11', 1, 120), (3, '2026-02-20', 2, 300), (4, '2026-03-05', 3, 100), (5, '2026-04-10', 2, 999);

INSERT INTO AppSettings VALUES ('UseNOLOCK', 'yes'), ('DATEFIRSTVALUE', '1'), ('EnableMaxdopOption', 'yes'), ('Culture', 'en-US');

INSERT INTO MetadataTable VALUES
    (1, 'Encounter', 'enc', 'EncounterId', 'Fact'),
    (2, 'Department', 'dep', 'DepartmentId', 'Dimension'),
    (3, 'Provider', 'prv', 'ProviderId', 'Dimension'),
    (4, 'Payment', 'pay', 'PaymentId', 'Fact'),
    (5, 'EncounterDiagnosis', 'edx', 'EncounterDiagnosisId', 'Map'),
    (6, 'Diagnosis', 'dx', 'DiagnosisId', 'Dimension');
INSERT INTO MetadataTableRelation VALUES
    (1, 1, 2, 'DepartmentId'), (2, 1, 3, 'ProviderId'), (3, 3, 2, 'DepartmentId'),
    (4, 4, 2, 'DepartmentId'), (5, 5, 1, 'EncounterId'), (6, 5, 6, 'DiagnosisId');

INSERT INTO DrillThruSet VALUES (1, 1, 'Encounters', 'Encounter', 'EncounterId', 'enc', 'enc.[EncounterId] asc');
INSERT INTO DrillThruColumn VALUES
    (1, 1, 'Integer', 'Encounter', 'EncounterId', 'enc', 'Encounter', 'EncounterId', NULL, NULL, NULL, 1, NULL, NULL, NULL, 1),
    (2, 1, 'Date', 'Service Date', 'ServiceDate', 'enc', 'Encounter', 'EncounterId', NULL, NULL, NULL, 1, NULL, NULL, NULL, 2),
    (3, 1, 'Text', 'Note', 'Note', 'enc', 'Encounter', 'EncounterId', NULL, NULL, NULL, 1, '#eeeeee', 'openNote', '$Provider$', 3),
    (4, 1, 'Text', 'Provider', 'Name', 'prv', 'Provider', 'ProviderId', 'Encounter', 'enc', 'ProviderId', 0, NULL, NULL, NULL, 4),
    (5, 1, 'Text', 'Provider Department', 'Name', 'dep', 'Department', 'DepartmentId', 'Provider', 'prv', 'DepartmentId', 0, NULL, NULL, NULL, 5);

INSERT INTO BusinessParameters (Id, Guid, Name, Available, DataType, BPValue, ValidUntil) VALUES
    (1, '7d1c0a52-1111-4c6e-9d0a-000000000001', 'Charge threshold', 'Y', 'Date', '0:0:2', NULL),
    (2, '7d1c0a52-1111-4c6e-9d0a-000000000002', 'Old charge threshold', 'Y', 'Date', '0:0:1', '2020-01-01'),
    (3, '7d1c0a52-1111-4c6e-9d0a-000000000003', 'Base amount', 'Y', 'Numeric', '1000', NULL),
    (4, '7d1c0a52-1111-4c6e-9d0a-000000000004', 'Turnaround', 'Y', 'Time', '1d:2h', NULL);

INSERT INTO MetadataTable VALUES (7, 'radiology', 'rad', 'Id', 'Fact');
INSERT INTO DrillThruSet VALUES (2, 60, 'elastic', 'radiology', 'Id', 'rad', 'ReportDate desc');
INSERT INTO DrillThruColumn VALUES
    (6, 2, 'Integer', 'Id', 'Id', 'rad', 'radiology', 'Id', NULL, NULL, NULL, 1, NULL, NULL, NULL, 1),
    (7, 2, 'Date', 'Report Date', 'ReportDate', 'rad', 'radiology', 'Id', NULL, NULL, NULL, 1, NULL, NULL, NULL, 2),
    (8, 2, 'Text', 'Modality', 'Modality', 'rad', 'radiology', 'Id', NULL, NULL, NULL, 1, NULL, NULL, NULL, 3),
    (9, 2, 'Text', 'Report', 'Report', 'rad', 'radiology', 'Id', NULL, NULL, NULL, 1, NULL, NULL, NULL, 4);
