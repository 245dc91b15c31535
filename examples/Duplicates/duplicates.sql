-- Sample customers with duplicates, and orders that link to them, for the duplicate-removal tool (002).
-- Run on a fresh sample database before the application is first opened:
--   sqlite3 $OBNODEX_ROOT/Sample/sample.db < examples/Duplicates/duplicates.sql
-- The tables are those the platform creates from the metadata; it adds the rest when it opens the application.
-- Ids: id group 1 (base 36, 4 + 8 characters); its counter is set past them.
CREATE TABLE [Sample_Customer] ([ID] VARCHAR(12), [Name] VARCHAR(100), [Kind] INT, [Phone] VARCHAR(32), PRIMARY KEY ([ID]));
CREATE TABLE [Sample_Order] ([ID] VARCHAR(12), [Number] VARCHAR(20), [Date] DATETIME, [Amount] DECIMAL, [Closed] BIT, [Notes] TEXT, [Customer] VARCHAR(12), [Manager] VARCHAR(12), [RecipientKind] INT, [Recipient] VARCHAR(12), PRIMARY KEY ([ID]));
CREATE TABLE [_ObnoDexIdGroups] ([LocalId] INT, [GlobalId] VARCHAR(38), [LastNumber] BIGINT, PRIMARY KEY ([LocalId]));
INSERT INTO [_ObnoDexIdGroups] VALUES (1, '{6D2A4C1E-0B7F-4E0A-9C3D-5A1B2C3D4E5F}', 9);
INSERT INTO [Sample_Customer] VALUES ('000100000001', 'Альфа', 2, '111-11-11');
INSERT INTO [Sample_Customer] VALUES ('000100000002', 'АЛЬФА', 2, NULL);
INSERT INTO [Sample_Customer] VALUES ('000100000003', 'альфа', 2, '111-11-11');
INSERT INTO [Sample_Customer] VALUES ('000100000004', 'Бета', 1, '222-22-22');
INSERT INTO [Sample_Customer] VALUES ('000100000005', 'Бета', 1, '222-22-22');
INSERT INTO [Sample_Customer] VALUES ('000100000006', 'Гамма', 2, NULL);
INSERT INTO [Sample_Order] ([ID], [Number], [Customer]) VALUES ('000100000007', '1', '000100000001');
INSERT INTO [Sample_Order] ([ID], [Number], [Customer], [RecipientKind], [Recipient]) VALUES ('000100000008', '2', '000100000002', 1, '000100000005');
INSERT INTO [Sample_Order] ([ID], [Number], [Customer], [RecipientKind], [Recipient]) VALUES ('000100000009', '3', '000100000003', 1, '000100000002');
