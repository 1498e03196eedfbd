-- Schema of the DiseaseStateConfigurator's database (DiseaseStateDB.mdf).
-- Rows with Immutable <> 0 are never removed by the program. It removes a type's states and
-- their parameters itself before the type, so the foreign keys do not cascade.

CREATE TABLE [dbo].[Modules] (
    [ModuleID] INT           IDENTITY (1, 1) NOT NULL,
    [Name]     NVARCHAR (100) NOT NULL,
    CONSTRAINT [PK_Modules] PRIMARY KEY ([ModuleID])
);

CREATE TABLE [dbo].[Variables] (
    [VariableID] INT           IDENTITY (1, 1) NOT NULL,
    [Name]       NVARCHAR (100) NOT NULL,
    [ModuleID]   INT           NOT NULL,
    CONSTRAINT [PK_Variables] PRIMARY KEY ([VariableID]),
    CONSTRAINT [FK_Variables_Modules] FOREIGN KEY ([ModuleID]) REFERENCES [dbo].[Modules] ([ModuleID])
);

CREATE TABLE [dbo].[PatientTypes] (
    [PatientTypeID] INT           IDENTITY (1, 1) NOT NULL,
    [Name]          NVARCHAR (100) NOT NULL,
    [Immutable]     INT           NOT NULL DEFAULT 0,
    CONSTRAINT [PK_PatientTypes] PRIMARY KEY ([PatientTypeID])
);

CREATE TABLE [dbo].[States] (
    [StateID]       INT           IDENTITY (1, 1) NOT NULL,
    [PatientTypeID] INT           NOT NULL,
    [Name]          NVARCHAR (100) NOT NULL,
    [Immutable]     INT           NOT NULL DEFAULT 0,
    CONSTRAINT [PK_States] PRIMARY KEY ([StateID]),
    CONSTRAINT [FK_States_PatientTypes] FOREIGN KEY ([PatientTypeID]) REFERENCES [dbo].[PatientTypes] ([PatientTypeID])
);

CREATE TABLE [dbo].[AffectedParameters] (
    [AffectedParameterID] INT        IDENTITY (1, 1) NOT NULL,
    [StateID]             INT        NOT NULL,
    [VariableID]          INT        NOT NULL,
    [MildValue]           FLOAT (53) NOT NULL DEFAULT 0,
    [ModerateValue]       FLOAT (53) NOT NULL DEFAULT 0,
    [SevereValue]         FLOAT (53) NOT NULL DEFAULT 0,
    CONSTRAINT [PK_AffectedParameters] PRIMARY KEY ([AffectedParameterID]),
    CONSTRAINT [FK_AffectedParameters_States] FOREIGN KEY ([StateID]) REFERENCES [dbo].[States] ([StateID]),
    CONSTRAINT [FK_AffectedParameters_Variables] FOREIGN KEY ([VariableID]) REFERENCES [dbo].[Variables] ([VariableID])
);
