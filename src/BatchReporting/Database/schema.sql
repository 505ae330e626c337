-- The tables of the product's database that BatchReporting reads (PostgreSQL stands in for the product's database server).

create table ReportDistributionCycle (
    ReportCycleID integer primary key,
    ReportCycleName varchar(50) not null unique,
    WebSiteCIMS varchar(255) not null,
    MailServer varchar(255) not null,
    EmailFromAddress varchar(255) not null,
    EmailSubject varchar(255) not null,
    EmailText text not null
);

create table Report (
    ReportID integer primary key,
    ReportName varchar(100) not null,
    ReportFile varchar(255) not null
);

create table Users (
    UserID varchar(30) primary key,
    UserFullName varchar(100) not null,
    EmailToAddress varchar(255) not null
);

create table UserGroup (
    GroupID varchar(30) primary key
);

create table UserGroupMember (
    GroupID varchar(30) references UserGroup,
    UserID varchar(30) references Users,
    primary key (GroupID, UserID)
);

-- a request names a user or a group; ReportFormat is 1 to 11 (see ReportRequest)
create table ReportDistributionRequest (
    ReportCycleID integer references ReportDistributionCycle,
    RequestID integer,
    ReportID integer not null references Report,
    ReportFormat integer not null,
    UserID varchar(30) references Users,
    GroupID varchar(30) references UserGroup,
    primary key (ReportCycleID, RequestID)
);

-- RequestID null: the cycle's default parameters of the report; else the request's own, which override them
create table ReportDistributionParameter (
    ReportCycleID integer not null references ReportDistributionCycle,
    RequestID integer,
    ReportID integer not null references Report,
    ParmName varchar(50) not null,
    ParmValue varchar(255) not null
);

-- AccountLength is the length of the account code up to and including the level
create table AccountStructureLevel (
    AccountStructureName varchar(50),
    AccountLevel integer,
    StartPosition integer not null,
    AccountLength integer not null,
    primary key (AccountStructureName, AccountLevel)
);

create table UserGroupAccountStructure (
    GroupID varchar(30) references UserGroup,
    AccountStructureName varchar(50),
    IsDefault boolean not null,
    primary key (GroupID, AccountStructureName)
);

create table Calendar (
    Year integer,
    Period integer,
    PeriodBeginDate date not null,
    PeriodEndDate date not null,
    primary key (Year, Period)
);

create table RateGroup (
    RateGroupID integer primary key,
    GroupTitle varchar(100) not null
);

create table Rate (
    RateCode varchar(30) primary key,
    RateGroupID integer not null references RateGroup
);

create table Usage (
    AccountCode varchar(50) not null,
    UsageDate date not null,
    RateCode varchar(30) not null references Rate,
    Amount numeric(18, 2) not null
);
