-- The DIA database of the spark spectrometer: the tables and columns that the add-in's queries name.
CREATE TABLE ANALYSISHEADER (
    AnalysisNo INT NOT NULL PRIMARY KEY,
    SampleNo NVARCHAR(40),
    DIADateTime DATETIME,
    Methode NVARCHAR(40),
    Instr NVARCHAR(40),
    Quality NVARCHAR(40),
    QualiVer NVARCHAR(10),
    QualiChk NVARCHAR(10),
    QualiOk NVARCHAR(10),
    CreateDa DATETIME,
    ModDate DATETIME,
    Type SMALLINT NOT NULL,
    Status SMALLINT NOT NULL
);

CREATE TABLE ANALYSISVALUES (
    AnalysisNo INT NOT NULL,
    ItemName NVARCHAR(20) NOT NULL,
    ItemValue FLOAT,
    Dimension NVARCHAR(10),
    Instrument NVARCHAR(40),
    CalibrationFlag NVARCHAR(2) NOT NULL DEFAULT '',
    QualityFlag NVARCHAR(2) NOT NULL DEFAULT ''
);

CREATE TABLE ANALYSISIDENT (
    AnalysisNo INT NOT NULL,
    IdentName NVARCHAR(40) NOT NULL,
    IdentValue NVARCHAR(80)
);

CREATE TABLE DISPLAYHEADER (
    DisplayNo INT NOT NULL PRIMARY KEY,
    DisplayName NVARCHAR(40)
);

CREATE TABLE DISPLAYDETAIL (
    DisplayNo INT NOT NULL,
    LfdNummer INT NOT NULL,
    ItemName NVARCHAR(20),
    Typ NVARCHAR(1)
);
