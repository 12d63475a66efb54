--<CREATE TABLE `Log` (
    `Id` TEXT NOT NULL PRIMARY KEY,
    `ShortText` TEXT,
    `Text` TEXT NOT NULL,
    `Type` INTEGER NOT NULL,
    `UpdateDate` DATETIME,
    `CreateDate` DATETIME NOT NULL
);-->

--<CREATE TABLE `Severs` (
    `Id` TEXT NOT NULL PRIMARY KEY,
    `Name` TEXT NOT NULL,
    `Value` TEXT NOT NULL,
    `Hash` INTEGER NOT NULL UNIQUE,
    `UpdateDate` DATETIME,
    `CreateDate` DATETIME NOT NULL
);-->

--<CREATE TABLE `OrganizationAuthentication` (
    `Id` TEXT NOT NULL PRIMARY KEY,
    `Email` TEXT NOT NULL,
    `Password` TEXT NOT NULL,
    `Passphrase` TEXT NOT NULL,
    `ServerId` TEXT NOT NULL,
    `Key` TEXT,
    `Domain` TEXT,
    `UpdateDate` DATETIME,
    `CreateDate` DATETIME NOT NULL
);-->

--<CREATE TABLE `Test` (
    `Id` TEXT NOT NULL PRIMARY KEY,
    `Text` TEXT NOT NULL,
    `UpdateDate` DATETIME,
    `CreateDate` DATETIME NOT NULL
);-->
