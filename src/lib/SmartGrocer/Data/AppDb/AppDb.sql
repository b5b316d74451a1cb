create table JobQueue (
	RowId integer primary key,
	JobType varchar(30),
	CreateTmspUtc datetime,
	StringData1 varchar(50), StringData2 varchar(50), StringData3 varchar(50), StringData4 varchar(50), StringData5 varchar(50),
	IntData1 int, IntData2 int, IntData3 int, IntData4 int, IntData5 int
);

create table JobHistory (
	RowId integer primary key,
	JobType varchar(30),
	CreateTmspUtc datetime,
	CompletedTmspUtc datetime,
	CompletedStatus varchar(10),
	StringData1 varchar(50), StringData2 varchar(50), StringData3 varchar(50), StringData4 varchar(50), StringData5 varchar(50),
	IntData1 int, IntData2 int, IntData3 int, IntData4 int, IntData5 int
);

create table AllowanceBatchHeader (
	BatchId int primary key,
	SupplierId varchar(20),
	AllowanceStartDate datetime,
	AllowanceEndDate datetime
);

create table AllowanceBatchDetail (
	BatchId int,
	Upc varchar(20),
	AllowanceType char(1),
	AllowancePercent decimal(9,2),
	AllowanceAmount decimal(9,2),
	primary key (BatchId, Upc)
);

create table SupplierProduct (
	Upc varchar(20),
	SupplierId varchar(20),
	ProductCost decimal(9,2),
	primary key (Upc, SupplierId)
);
