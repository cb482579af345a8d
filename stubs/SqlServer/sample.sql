-- Two small tables for AuditGen's start against the SQL Server stand-in.
CREATE TABLE [dbo].[Customer] ([Id] int NOT NULL, [Name] nvarchar(50), [Notes] ntext)
GO
CREATE TABLE [dbo].[Orders] ([Id] int NOT NULL, [CustomerId] int, [Total] decimal(10,2), [Placed] datetime)
GO
INSERT INTO [dbo].[Customer] ([Id], [Name]) VALUES (1, N'Ada')
