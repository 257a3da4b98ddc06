-- WelroTra schema: the tables of the business objects and the stored procedures the data layer
-- calls. The where and sort text that callers pass is run as given; values go as parameters.

CREATE TABLE dbo.[Object] (
	ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	IDMaster bigint NOT NULL,
	FileName nvarchar(max) NULL,
	Size nvarchar(50) NULL,
	TypeID tinyint NULL,
	DateModifiedFile nvarchar(16) NULL,
	CreatedUser smallint NULL,
	CreatedTime nvarchar(16) NULL,
	ModifiedUser smallint NULL,
	ModifiedTime nvarchar(16) NULL,
	TableState tinyint NULL,
	Komaki nvarchar(50) NULL
)
GO

CREATE TABLE dbo.[Type] (
	ID tinyint NOT NULL PRIMARY KEY,
	Name nvarchar(50) NOT NULL
)
GO

CREATE TABLE dbo.[BinaryFiles] (
	BinaryID int NOT NULL PRIMARY KEY,
	FileData varbinary(max) NOT NULL
)
GO

CREATE TABLE dbo.[XmlFiles] (
	XmlID int NOT NULL PRIMARY KEY,
	FileData xml NOT NULL
)
GO

-- Object

CREATE PROCEDURE dbo.[Object_Insert]
	@ID int OUTPUT,
	@IDMaster bigint,
	@FileName nvarchar(max),
	@Size nvarchar(50),
	@TypeID tinyint,
	@DateModifiedFile nvarchar(16),
	@CreatedUser smallint,
	@CreatedTime nvarchar(16),
	@ModifiedUser smallint,
	@ModifiedTime nvarchar(16),
	@TableState tinyint,
	@Komaki nvarchar(50)
AS
INSERT INTO dbo.[Object] (IDMaster, FileName, Size, TypeID, DateModifiedFile, CreatedUser, CreatedTime, ModifiedUser, ModifiedTime, TableState, Komaki)
VALUES (@IDMaster, @FileName, @Size, @TypeID, @DateModifiedFile, @CreatedUser, @CreatedTime, @ModifiedUser, @ModifiedTime, @TableState, @Komaki)
SET @ID = SCOPE_IDENTITY()
GO

CREATE PROCEDURE dbo.[Object_Update]
	@ID int,
	@IDMaster bigint,
	@FileName nvarchar(max),
	@Size nvarchar(50),
	@TypeID tinyint,
	@DateModifiedFile nvarchar(16),
	@CreatedUser smallint,
	@CreatedTime nvarchar(16),
	@ModifiedUser smallint,
	@ModifiedTime nvarchar(16),
	@TableState tinyint,
	@Komaki nvarchar(50)
AS
UPDATE dbo.[Object] SET IDMaster = @IDMaster, FileName = @FileName, Size = @Size, TypeID = @TypeID, DateModifiedFile = @DateModifiedFile, CreatedUser = @CreatedUser, CreatedTime = @CreatedTime, ModifiedUser = @ModifiedUser, ModifiedTime = @ModifiedTime, TableState = @TableState, Komaki = @Komaki
WHERE ID = @ID
GO

CREATE PROCEDURE dbo.[Object_UpdateByCommand]
	@ID int,
	@IDMaster bigint,
	@FileName nvarchar(max),
	@Size nvarchar(50),
	@TypeID tinyint,
	@DateModifiedFile nvarchar(16),
	@CreatedUser smallint,
	@CreatedTime nvarchar(16),
	@ModifiedUser smallint,
	@ModifiedTime nvarchar(16),
	@TableState tinyint,
	@Komaki nvarchar(50),
	@Where nvarchar(max)
AS
DECLARE @sql nvarchar(max)
SET @sql = N'UPDATE dbo.[Object] SET IDMaster = @IDMaster, FileName = @FileName, Size = @Size, TypeID = @TypeID, DateModifiedFile = @DateModifiedFile, CreatedUser = @CreatedUser, CreatedTime = @CreatedTime, ModifiedUser = @ModifiedUser, ModifiedTime = @ModifiedTime, TableState = @TableState, Komaki = @Komaki WHERE ' + @Where
EXEC sp_executesql @sql, N'@IDMaster bigint, @FileName nvarchar(max), @Size nvarchar(50), @TypeID tinyint, @DateModifiedFile nvarchar(16), @CreatedUser smallint, @CreatedTime nvarchar(16), @ModifiedUser smallint, @ModifiedTime nvarchar(16), @TableState tinyint, @Komaki nvarchar(50)', @IDMaster, @FileName, @Size, @TypeID, @DateModifiedFile, @CreatedUser, @CreatedTime, @ModifiedUser, @ModifiedTime, @TableState, @Komaki
GO

CREATE PROCEDURE dbo.[Object_SelectByPrimaryKey]
	@ID int
AS
SELECT ID, IDMaster, FileName, Size, TypeID, DateModifiedFile, CreatedUser, CreatedTime, ModifiedUser, ModifiedTime, TableState, Komaki FROM dbo.[Object]
WHERE ID = @ID
GO

CREATE PROCEDURE dbo.[Object_SelectAll]
AS
SELECT ID, IDMaster, FileName, Size, TypeID, DateModifiedFile, CreatedUser, CreatedTime, ModifiedUser, ModifiedTime, TableState, Komaki FROM dbo.[Object]
GO

CREATE PROCEDURE dbo.[Object_SelectByField]
	@FieldName nvarchar(128),
	@Value nvarchar(max)
AS
DECLARE @sql nvarchar(max)
SET @sql = N'SELECT ID, IDMaster, FileName, Size, TypeID, DateModifiedFile, CreatedUser, CreatedTime, ModifiedUser, ModifiedTime, TableState, Komaki FROM dbo.[Object] WHERE ' + QUOTENAME(@FieldName) + N' = @Value'
EXEC sp_executesql @sql, N'@Value nvarchar(max)', @Value
GO

CREATE PROCEDURE dbo.[Object_DeleteByPrimaryKey]
	@ID int
AS
DELETE FROM dbo.[Object]
WHERE ID = @ID
GO

CREATE PROCEDURE dbo.[Object_DeleteByField]
	@FieldName nvarchar(128),
	@Value nvarchar(max)
AS
DECLARE @sql nvarchar(max)
SET @sql = N'DELETE FROM dbo.[Object] WHERE ' + QUOTENAME(@FieldName) + N' = @Value'
EXEC sp_executesql @sql, N'@Value nvarchar(max)', @Value
GO

CREATE PROCEDURE dbo.[Object_NextByField]
	@FieldName nvarchar(128),
	@Where nvarchar(max)
AS
DECLARE @sql nvarchar(max)
SET @sql = N'SELECT ISNULL(MAX(' + QUOTENAME(@FieldName) + N'), 0) + 1 FROM dbo.[Object]'
IF @Where <> N'' SET @sql = @sql + N' WHERE ' + @Where
EXEC sp_executesql @sql
GO

CREATE PROCEDURE dbo.[Object_DeleteByCommand]
	@Where nvarchar(max)
AS
DECLARE @sql nvarchar(max)
SET @sql = N'DELETE FROM dbo.[Object]'
IF @Where <> N'' SET @sql = @sql + N' WHERE ' + @Where
EXEC sp_executesql @sql
GO

CREATE PROCEDURE dbo.[Object_SelectByCommand]
	@Where nvarchar(max),
	@SQLSort nvarchar(max)
AS
DECLARE @sql nvarchar(max)
SET @sql = N'SELECT ID, IDMaster, FileName, Size, TypeID, DateModifiedFile, CreatedUser, CreatedTime, ModifiedUser, ModifiedTime, TableState, Komaki FROM dbo.[Object]'
IF @Where <> N'' SET @sql = @sql + N' WHERE ' + @Where
IF @SQLSort <> N'' SET @sql = @sql + N' ORDER BY ' + @SQLSort
EXEC sp_executesql @sql
GO

-- Type

CREATE PROCEDURE dbo.[Type_Insert]
	@ID tinyint,
	@Name nvarchar(50)
AS
INSERT INTO dbo.[Type] (ID, Name)
VALUES (@ID, @Name)
GO

CREATE PROCEDURE dbo.[Type_Update]
	@ID tinyint,
	@Name nvarchar(50)
AS
UPDATE dbo.[Type] SET Name = @Name
WHERE ID = @ID
GO

CREATE PROCEDURE dbo.[Type_UpdateByCommand]
	@ID tinyint,
	@Name nvarchar(50),
	@Where nvarchar(max)
AS
DECLARE @sql nvarchar(max)
SET @sql = N'UPDATE dbo.[Type] SET Name = @Name WHERE ' + @Where
EXEC sp_executesql @sql, N'@Name nvarchar(50)', @Name
GO

CREATE PROCEDURE dbo.[Type_SelectByPrimaryKey]
	@ID tinyint
AS
SELECT ID, Name FROM dbo.[Type]
WHERE ID = @ID
GO

CREATE PROCEDURE dbo.[Type_SelectAll]
AS
SELECT ID, Name FROM dbo.[Type]
GO

CREATE PROCEDURE dbo.[Type_SelectByField]
	@FieldName nvarchar(128),
	@Value sql_variant
AS
DECLARE @sql nvarchar(max)
SET @sql = N'SELECT ID, Name FROM dbo.[Type] WHERE ' + QUOTENAME(@FieldName) + N' = @Value'
EXEC sp_executesql @sql, N'@Value sql_variant', @Value
GO

CREATE PROCEDURE dbo.[Type_DeleteByPrimaryKey]
	@ID tinyint
AS
DELETE FROM dbo.[Type]
WHERE ID = @ID
GO

CREATE PROCEDURE dbo.[Type_DeleteByField]
	@FieldName nvarchar(128),
	@Value sql_variant
AS
DECLARE @sql nvarchar(max)
SET @sql = N'DELETE FROM dbo.[Type] WHERE ' + QUOTENAME(@FieldName) + N' = @Value'
EXEC sp_executesql @sql, N'@Value sql_variant', @Value
GO

CREATE PROCEDURE dbo.[Type_NextByField]
	@FieldName nvarchar(128),
	@Where nvarchar(max)
AS
DECLARE @sql nvarchar(max)
SET @sql = N'SELECT ISNULL(MAX(' + QUOTENAME(@FieldName) + N'), 0) + 1 FROM dbo.[Type]'
IF @Where <> N'' SET @sql = @sql + N' WHERE ' + @Where
EXEC sp_executesql @sql
GO

CREATE PROCEDURE dbo.[Type_DeleteByCommand]
	@Where nvarchar(max)
AS
DECLARE @sql nvarchar(max)
SET @sql = N'DELETE FROM dbo.[Type]'
IF @Where <> N'' SET @sql = @sql + N' WHERE ' + @Where
EXEC sp_executesql @sql
GO

CREATE PROCEDURE dbo.[Type_SelectByCommand]
	@Where nvarchar(max),
	@SQLSort nvarchar(max)
AS
DECLARE @sql nvarchar(max)
SET @sql = N'SELECT ID, Name FROM dbo.[Type]'
IF @Where <> N'' SET @sql = @sql + N' WHERE ' + @Where
IF @SQLSort <> N'' SET @sql = @sql + N' ORDER BY ' + @SQLSort
EXEC sp_executesql @sql
GO

-- BinaryFiles

CREATE PROCEDURE dbo.[BinaryFiles_Insert]
	@BinaryID int,
	@FileData varbinary(max)
AS
INSERT INTO dbo.[BinaryFiles] (BinaryID, FileData)
VALUES (@BinaryID, @FileData)
GO

CREATE PROCEDURE dbo.[BinaryFiles_Update]
	@BinaryID int,
	@FileData varbinary(max)
AS
UPDATE dbo.[BinaryFiles] SET FileData = @FileData
WHERE BinaryID = @BinaryID
GO

CREATE PROCEDURE dbo.[BinaryFiles_UpdateByCommand]
	@BinaryID int,
	@FileData varbinary(max),
	@Where nvarchar(max)
AS
DECLARE @sql nvarchar(max)
SET @sql = N'UPDATE dbo.[BinaryFiles] SET FileData = @FileData WHERE ' + @Where
EXEC sp_executesql @sql, N'@FileData varbinary(max)', @FileData
GO

CREATE PROCEDURE dbo.[BinaryFiles_SelectByPrimaryKey]
	@BinaryID int
AS
SELECT BinaryID, FileData FROM dbo.[BinaryFiles]
WHERE BinaryID = @BinaryID
GO

CREATE PROCEDURE dbo.[BinaryFiles_SelectAll]
AS
SELECT BinaryID, FileData FROM dbo.[BinaryFiles]
GO

CREATE PROCEDURE dbo.[BinaryFiles_SelectByField]
	@FieldName nvarchar(128),
	@Value sql_variant
AS
DECLARE @sql nvarchar(max)
SET @sql = N'SELECT BinaryID, FileData FROM dbo.[BinaryFiles] WHERE ' + QUOTENAME(@FieldName) + N' = @Value'
EXEC sp_executesql @sql, N'@Value sql_variant', @Value
GO

CREATE PROCEDURE dbo.[BinaryFiles_DeleteByPrimaryKey]
	@BinaryID int
AS
DELETE FROM dbo.[BinaryFiles]
WHERE BinaryID = @BinaryID
GO

CREATE PROCEDURE dbo.[BinaryFiles_DeleteByField]
	@FieldName nvarchar(128),
	@Value sql_variant
AS
DECLARE @sql nvarchar(max)
SET @sql = N'DELETE FROM dbo.[BinaryFiles] WHERE ' + QUOTENAME(@FieldName) + N' = @Value'
EXEC sp_executesql @sql, N'@Value sql_variant', @Value
GO

CREATE PROCEDURE dbo.[BinaryFiles_NextByField]
	@FieldName nvarchar(128),
	@Where nvarchar(max)
AS
DECLARE @sql nvarchar(max)
SET @sql = N'SELECT ISNULL(MAX(' + QUOTENAME(@FieldName) + N'), 0) + 1 FROM dbo.[BinaryFiles]'
IF @Where <> N'' SET @sql = @sql + N' WHERE ' + @Where
EXEC sp_executesql @sql
GO

CREATE PROCEDURE dbo.[BinaryFiles_DeleteByCommand]
	@Where nvarchar(max)
AS
DECLARE @sql nvarchar(max)
SET @sql = N'DELETE FROM dbo.[BinaryFiles]'
IF @Where <> N'' SET @sql = @sql + N' WHERE ' + @Where
EXEC sp_executesql @sql
GO

CREATE PROCEDURE dbo.[BinaryFiles_SelectByCommand]
	@Where nvarchar(max),
	@SQLSort nvarchar(max)
AS
DECLARE @sql nvarchar(max)
SET @sql = N'SELECT BinaryID, FileData FROM dbo.[BinaryFiles]'
IF @Where <> N'' SET @sql = @sql + N' WHERE ' + @Where
IF @SQLSort <> N'' SET @sql = @sql + N' ORDER BY ' + @SQLSort
EXEC sp_executesql @sql
GO

-- XmlFiles

CREATE PROCEDURE dbo.[XmlFiles_Insert]
	@XmlID int,
	@FileData xml
AS
INSERT INTO dbo.[XmlFiles] (XmlID, FileData)
VALUES (@XmlID, @FileData)
GO

CREATE PROCEDURE dbo.[XmlFiles_Update]
	@XmlID int,
	@FileData xml
AS
UPDATE dbo.[XmlFiles] SET FileData = @FileData
WHERE XmlID = @XmlID
GO

CREATE PROCEDURE dbo.[XmlFiles_UpdateByCommand]
	@XmlID int,
	@FileData xml,
	@Where nvarchar(max)
AS
DECLARE @sql nvarchar(max)
SET @sql = N'UPDATE dbo.[XmlFiles] SET FileData = @FileData WHERE ' + @Where
EXEC sp_executesql @sql, N'@FileData xml', @FileData
GO

CREATE PROCEDURE dbo.[XmlFiles_SelectByPrimaryKey]
	@XmlID int
AS
SELECT XmlID, FileData FROM dbo.[XmlFiles]
WHERE XmlID = @XmlID
GO

CREATE PROCEDURE dbo.[XmlFiles_SelectAll]
AS
SELECT XmlID, FileData FROM dbo.[XmlFiles]
GO

CREATE PROCEDURE dbo.[XmlFiles_SelectByField]
	@FieldName nvarchar(128),
	@Value sql_variant
AS
DECLARE @sql nvarchar(max)
SET @sql = N'SELECT XmlID, FileData FROM dbo.[XmlFiles] WHERE ' + QUOTENAME(@FieldName) + N' = @Value'
EXEC sp_executesql @sql, N'@Value sql_variant', @Value
GO

CREATE PROCEDURE dbo.[XmlFiles_DeleteByPrimaryKey]
	@XmlID int
AS
DELETE FROM dbo.[XmlFiles]
WHERE XmlID = @XmlID
GO

CREATE PROCEDURE dbo.[XmlFiles_DeleteByField]
	@FieldName nvarchar(128),
	@Value sql_variant
AS
DECLARE @sql nvarchar(max)
SET @sql = N'DELETE FROM dbo.[XmlFiles] WHERE ' + QUOTENAME(@FieldName) + N' = @Value'
EXEC sp_executesql @sql, N'@Value sql_variant', @Value
GO

CREATE PROCEDURE dbo.[XmlFiles_NextByField]
	@FieldName nvarchar(128),
	@Where nvarchar(max)
AS
DECLARE @sql nvarchar(max)
SET @sql = N'SELECT ISNULL(MAX(' + QUOTENAME(@FieldName) + N'), 0) + 1 FROM dbo.[XmlFiles]'
IF @Where <> N'' SET @sql = @sql + N' WHERE ' + @Where
EXEC sp_executesql @sql
GO

CREATE PROCEDURE dbo.[XmlFiles_DeleteByCommand]
	@Where nvarchar(max)
AS
DECLARE @sql nvarchar(max)
SET @sql = N'DELETE FROM dbo.[XmlFiles]'
IF @Where <> N'' SET @sql = @sql + N' WHERE ' + @Where
EXEC sp_executesql @sql
GO

CREATE PROCEDURE dbo.[XmlFiles_SelectByCommand]
	@Where nvarchar(max),
	@SQLSort nvarchar(max)
AS
DECLARE @sql nvarchar(max)
SET @sql = N'SELECT XmlID, FileData FROM dbo.[XmlFiles]'
IF @Where <> N'' SET @sql = @sql + N' WHERE ' + @Where
IF @SQLSort <> N'' SET @sql = @sql + N' ORDER BY ' + @SQLSort
EXEC sp_executesql @sql
GO
