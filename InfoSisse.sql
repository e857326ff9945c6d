CREATE TABLE InfoSisse (Liik tinyint, Aeg datetime, RequestID varchar(100), iban varchar(34), Tekstisisu text)
