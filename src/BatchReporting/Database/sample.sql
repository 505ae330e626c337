-- A small data set for the README's try and the tests; dates are relative to the current date.

insert into Users values
    ('alice', 'Alice Adams', 'alice@example.com'),
    ('bob', 'Bob Brown', 'bob@example.com'),
    ('carol', 'Carol Cole', 'carol@example.com');
insert into UserGroup values ('FIN');
insert into UserGroupMember values ('FIN', 'alice'), ('FIN', 'bob'), ('FIN', 'carol');

insert into AccountStructureLevel values ('ACCOUNT', 1, 1, 2), ('ACCOUNT', 2, 3, 4), ('ACCOUNT', 3, 5, 6), ('DEPARTMENT', 1, 1, 3);
insert into UserGroupAccountStructure values ('FIN', 'ACCOUNT', true);

-- monthly periods from two years back to one year ahead
insert into Calendar
    select extract(year from d)::integer, extract(month from d)::integer, d::date, (d + interval '1 month - 1 day')::date
    from generate_series(date_trunc('month', current_date) - interval '24 months',
        date_trunc('month', current_date) + interval '12 months', interval '1 month') d;

insert into RateGroup values (1, 'Server Usage');
insert into Rate values ('CPU', 1), ('MEM', 1), ('DISK', 1);
insert into Usage values
    ('AA0100', date_trunc('month', current_date), 'CPU', 100.00),
    ('AA0100', date_trunc('month', current_date), 'MEM', 20.50),
    ('AA0200', date_trunc('month', current_date), 'CPU', 50.00),
    ('BB0100', date_trunc('month', current_date), 'CPU', 75.25),
    ('AA0100', date_trunc('month', current_date) - interval '1 month', 'CPU', 90.00),
    ('BB0100', date_trunc('month', current_date) - interval '13 months', 'CPU', 60.00);

insert into Report values (1, 'Account Summary', 'AccountSummary.rdl');

insert into ReportDistributionCycle values
    (1, 'Monthly', 'http://localhost/TUAM/', 'localhost', 'tuam@example.com',
        '&ReportCycleName reports for &UserName (&ReportPeriod)',
        '<p>Dear &UserName (&UserID),</p><p>&ReportName of the &ReportCycleName cycle for period &ReportPeriod ' ||
        'was published on &ReportPublishedDate.</p><p>&WebSite</p>'),
    (2, 'Yearly', 'http://localhost/TUAM/', 'localhost', 'tuam@example.com',
        '&ReportCycleName reports for &UserName', '<p>Dear &UserName, see &WebSite</p>');

-- formats: 1 PDF attached, 5 RDL link, 9 XLS link, 6 web-site link, 4 PDF published only, 8 XLS attached, 3 web-site link
insert into ReportDistributionRequest values
    (1, 1, 1, 1, 'alice', null),
    (1, 2, 1, 5, null, 'FIN'),
    (1, 3, 1, 9, 'bob', null),
    (1, 4, 1, 6, 'alice', null),
    (1, 5, 1, 4, 'carol', null),
    (1, 6, 1, 8, 'carol', null),
    (2, 1, 1, 3, 'carol', null);

insert into ReportDistributionParameter values
    (1, null, 1, 'DateKeyword', 'CURPERIOD'),
    (1, null, 1, 'InvoiceLevel', '2'),
    (1, null, 1, 'AccountCodeStart', 'LOWEST'),
    (1, 3, 1, 'DateKeyword', 'ALL'),
    (1, 3, 1, 'InvoiceLevel', '1'),
    (2, null, 1, 'DateKeyword', 'CURYEAR');
