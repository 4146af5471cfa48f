-- The platform tables that the core query engine reads.
CREATE TABLE AppSettings (
    Name NVARCHAR(100) NOT NULL PRIMARY KEY,
    Value NVARCHAR(400) NULL
);

CREATE TABLE MetadataTable (
    Id INT NOT NULL PRIMARY KEY,
    TableName NVARCHAR(128) NOT NULL,
    AliasName NVARCHAR(50) NOT NULL,
    PrimaryKeyName NVARCHAR(128) NOT NULL,
    TableType NVARCHAR(20) NULL
);

CREATE TABLE MetadataTableRelation (
    Id INT NOT NULL PRIMARY KEY,
    fk_TableName INT NOT NULL,
    fk_RelatedTableName INT NOT NULL,
    fk_Name NVARCHAR(128) NOT NULL
);

CREATE TABLE BusinessParameters (
    Id INT NOT NULL PRIMARY KEY,
    Guid NVARCHAR(36) NOT NULL,
    Scope NVARCHAR(50) NULL,
    Name NVARCHAR(200) NOT NULL,
    CreatedBy NVARCHAR(100) NULL,
    CreatedOn DATETIME NULL,
    LastUpdatedOn DATETIME NULL,
    Available CHAR(1) NOT NULL,
    DataType NVARCHAR(50) NOT NULL,
    DataTypeLength INT NULL,
    Description NVARCHAR(400) NULL,
    ForDepartmentId INT NULL,
    ForUserId INT NULL,
    BPValue NVARCHAR(400) NULL,
    ValidUntil DATETIME NULL,
    IsSecured BIT NULL
);

CREATE TABLE DrillThruSet (
    Id INT NOT NULL PRIMARY KEY,
    MeasureId INT NOT NULL,
    FactGroupName NVARCHAR(100) NOT NULL,
    FromTableQuery NVARCHAR(128) NOT NULL,
    FromTableQuery_PK NVARCHAR(128) NOT NULL,
    DeepestFactTable_Alias NVARCHAR(50) NOT NULL,
    SortColumns NVARCHAR(400) NULL
);

CREATE TABLE DrillThruColumn (
    Id INT NOT NULL PRIMARY KEY,
    DrillThruSetId INT NOT NULL,
    DataType NVARCHAR(50) NOT NULL,
    FieldName NVARCHAR(200) NOT NULL,
    SqlColumnName1 NVARCHAR(400) NOT NULL,
    SqlAliasName1 NVARCHAR(50) NOT NULL,
    SqlTableName1 NVARCHAR(128) NOT NULL,
    SqlTableName1_PK NVARCHAR(128) NOT NULL,
    SqlFactTableName NVARCHAR(128) NULL,
    SqlFactTableAliasName NVARCHAR(50) NULL,
    SqlFactTableJoinKey NVARCHAR(128) NULL,
    IsFactColNonNullable BIT NOT NULL,
    EmptyColor NVARCHAR(20) NULL,
    JavascriptTarget NVARCHAR(200) NULL,
    javascriptTargetParams NVARCHAR(400) NULL,
    DisplayOrder INT NOT NULL
);
