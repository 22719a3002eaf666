-- The ERP tables that the invoice export reads, with just the columns its queries name.
create table Salepurchase1 (Vtyp varchar(10), Trntype varchar(2), Vno int, Vdt date, Acno int, Slcd int, mRefVno int, Amt decimal(18,2));
create table SalePurchase2 (Vtype varchar(10), Vno int, Vdt date, Itemc int, Qty decimal(18,3), Unit decimal(18,3), Ntrate decimal(18,2), Dis decimal(18,2), Batch varchar(20));
create table Acm (Code int, Slcd int, Name varchar(100), Contact1Mobile varchar(15), Contact2Mobile varchar(15), EMail varchar(100));
create table item (Code int, Name varchar(100), Barcode varchar(30));
