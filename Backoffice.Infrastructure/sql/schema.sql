-- Tables of the Backoffice program itself, created in the Webfeel database that
-- ConnectionStrings:WebfeelHC names (webfeelHC). Run once, e.g.:
--   sqlcmd -S 127.0.0.1,1433 -U <user> -P <password> -d webfeelHC -i Backoffice.Infrastructure/sql/schema.sql
-- The columns are the ones the repositories in src/Repositories read and write.

-- Roles of the backoffice logins. SuperAdmin is the role the users and audit endpoints require.
CREATE TABLE dbo.BackofficeRoles
(
    Id   BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Code NVARCHAR(50)         NOT NULL UNIQUE
);
GO

INSERT INTO dbo.BackofficeRoles (Code) VALUES (N'SuperAdmin');
GO

-- Backoffice logins. PasswordHash is in the ASP.NET Identity format.
CREATE TABLE dbo.BackofficeUsers
(
    Id                BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Username          NVARCHAR(200)        NOT NULL UNIQUE,
    PasswordHash      NVARCHAR(500)        NOT NULL,
    Activo            BIT                  NOT NULL,
    FechaCreacion     DATETIME2            NOT NULL,
    FechaModificacion DATETIME2            NULL,
    RoleId            BIGINT               NOT NULL REFERENCES dbo.BackofficeRoles (Id)
);
GO

-- The first login, a SuperAdmin who creates the others: admin / CambiarEstaClave.2026. Change its
-- password after the first login (PUT /usuarios/{id}).
INSERT INTO dbo.BackofficeUsers (Username, PasswordHash, Activo, FechaCreacion, RoleId)
SELECT N'admin', N'AQAAAAIAAYagAAAAEPr+X3pt1Xst09+mwjhazEko58s7gvcVEbMmxEYiQMa4PDqaZmFV5GIaWib9Fz/D0w==', 1, SYSUTCDATETIME(), Id
FROM dbo.BackofficeRoles WHERE Code = N'SuperAdmin';
GO

-- Audit trail of every change. The insert leaves FechaUtc to its default; EstadoInicial and
-- EstadoFinal hold the XML snapshots (up to 256 KiB).
CREATE TABLE dbo.AuditoriaCambios
(
    Id            BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Username      NVARCHAR(200)        NULL,
    FechaUtc      DATETIME2            NOT NULL DEFAULT SYSUTCDATETIME(),
    Grupo         NVARCHAR(50)         NULL,
    Accion        NVARCHAR(50)         NOT NULL,
    EntidadId     NVARCHAR(200)        NULL,
    EstadoInicial NVARCHAR(MAX)        NULL,
    EstadoFinal   NVARCHAR(MAX)        NULL,
    Motivo        NVARCHAR(MAX)        NULL
);
GO

-- Self-registration requests of professionals. Estado: 0 Pendiente, 1 Aprobado, 2 Rechazado.
CREATE TABLE dbo.AutoRegistros
(
    Id                          BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Nombres                     NVARCHAR(200)        NOT NULL,
    Apellidos                   NVARCHAR(200)        NOT NULL,
    Dni                         NVARCHAR(50)         NULL,
    Cuit                        NVARCHAR(50)         NULL,
    MatriculaNacionalNro        NVARCHAR(50)         NULL,
    MatriculaProvincialNro      NVARCHAR(50)         NULL,
    MatriculaNacionalAuxiliar   NVARCHAR(50)         NULL,
    MatriculaProvincialAuxiliar NVARCHAR(50)         NULL,
    MatriculaTipo               NVARCHAR(50)         NULL,
    IdProfesionalEges           NVARCHAR(50)         NULL,
    CodProfesionalSisa          NVARCHAR(50)         NULL,
    ClaveHash                   NVARCHAR(500)        NULL,
    Email                       NVARCHAR(256)        NULL,
    Celular                     NVARCHAR(50)         NULL,
    Sexo                        NVARCHAR(20)         NULL,
    FechaNacimiento             DATE                 NULL,
    ProvinciaId                 NVARCHAR(50)         NULL,
    Especialidad                NVARCHAR(200)        NULL,
    SisaOk                      BIT                  NOT NULL,
    EgesOk                      BIT                  NOT NULL,
    Estado                      INT                  NOT NULL,
    FechaSolicitud              DATETIME2            NOT NULL,
    FechaRevision               DATETIME2            NULL,
    RevisadoPor                 NVARCHAR(200)        NULL,
    Observaciones               NVARCHAR(MAX)        NULL
);
GO
