-- The restaurant database as a new installation starts it: the base tables (schema version 0).
-- SchemaMigrator brings it up to the current version from here; nothing that a migration adds is in this script.
-- Statements are separated by GO lines; lines starting with -- are dropped.

-- Licence / AMC date the terminals check at sign-in. A new database has none.
CREATE TABLE [tblValidity] ([ID] COUNTER, [Validity] DATETIME, [AMCCheck] LONG DEFAULT 0,
    CONSTRAINT [PK_tblValidity] PRIMARY KEY ([ID]))
GO
-- Logins. The administrator is UserAutoID 4; UserType Admin or Cashier. A plain Password is hashed by the service.
CREATE TABLE [tblUserLogin] ([UserAutoID] COUNTER, [UserName] TEXT(50), [Password] TEXT(50), [UserType] TEXT(20),
    CONSTRAINT [PK_tblUserLogin] PRIMARY KEY ([UserAutoID]))
GO
CREATE TABLE [tblCompany] ([ID] COUNTER, [CompanyName] TEXT(100),
    CONSTRAINT [PK_tblCompany] PRIMARY KEY ([ID]))
GO
-- The restaurant's header for bills and KOTs. Website holds the GSTIN, Webs the web address.
CREATE TABLE [tblCompanyInfo] ([ID] COUNTER, [CompanyName] TEXT(100), [ShortName] TEXT(50), [EmailID] TEXT(100),
    [PhoneNo] TEXT(30), [Address] TEXT(255), [MobileNo] TEXT(30), [CityName] TEXT(50), [FaxNo] TEXT(30),
    [Website] TEXT(100), [PinCode] TEXT(10), [Webs] TEXT(100), [GLine1] TEXT(255), [GLine2] TEXT(255),
    CONSTRAINT [PK_tblCompanyInfo] PRIMARY KEY ([ID]))
GO
-- Number counters: Type 1 cash bills (and KOT screen counter), 2 KOTs / counter bills, 3 card bills.
CREATE TABLE [tblBillNo] ([ID] COUNTER, [Type] LONG, [BillNo] LONG DEFAULT 0,
    CONSTRAINT [PK_tblBillNo] PRIMARY KEY ([ID]))
GO
CREATE TABLE [tblServiceCharges] ([ID] COUNTER, [ServiceCharge] DOUBLE DEFAULT 0,
    CONSTRAINT [PK_tblServiceCharges] PRIMARY KEY ([ID]))
GO
CREATE TABLE [tblRoyalityPoint] ([ID] COUNTER, [NUMBER_OF_POINT] DOUBLE, [NUMBER_OF_RUPEE] DOUBLE,
    CONSTRAINT [PK_tblRoyalityPoint] PRIMARY KEY ([ID]))
GO
-- The years the monthly registers offer.
CREATE TABLE [tblYears] ([ID] COUNTER, [years] LONG,
    CONSTRAINT [PK_tblYears] PRIMARY KEY ([ID]))
GO
-- Tables of the floor; Status 1 while a KOT is running on it.
CREATE TABLE [tblTableName] ([ID] COUNTER, [TableName] TEXT(50), [Status] LONG DEFAULT 0, [Visibility] LONG DEFAULT 1,
    CONSTRAINT [PK_tblTableName] PRIMARY KEY ([ID]))
GO
-- tableID holds the table's name.
CREATE TABLE [tblTableReservation] ([ID] COUNTER, [tableID] TEXT(50), [Customer_Name] TEXT(100), [Customer_Mobile] TEXT(20),
    CONSTRAINT [PK_tblTableReservation] PRIMARY KEY ([ID]))
GO
CREATE TABLE [tblWaiter] ([ID] COUNTER, [WaiterName] TEXT(50), [ContactNumber] TEXT(20),
    CONSTRAINT [PK_tblWaiter] PRIMARY KEY ([ID]))
GO
CREATE TABLE [tblGroup] ([ID] COUNTER, [GroupName] TEXT(50), [GroupImage] TEXT(255), [Visibility] LONG DEFAULT 1,
    CONSTRAINT [PK_tblGroup] PRIMARY KEY ([ID]))
GO
-- Menu items and raw materials (RawMaterial 1). HSNCode is the code itself, as in tblTax_HSN.HSNCode.
CREATE TABLE [tblItem] ([ID] COUNTER, [GroupID] LONG, [ItemName] TEXT(100), [TaxID] LONG DEFAULT 0, [Rate] DOUBLE DEFAULT 0,
    [ServiceChargeApplicable] LONG DEFAULT 0, [Discount] DOUBLE DEFAULT 0, [ItemImage] TEXT(255), [Visibility] LONG DEFAULT 1,
    [HSNCode] TEXT(20), [RawMaterial] LONG DEFAULT 0, [ItemUnit] TEXT(30),
    CONSTRAINT [PK_tblItem] PRIMARY KEY ([ID]))
GO
CREATE TABLE [tblTaxMaster] ([ID] COUNTER, [TaxName] TEXT(50), [TaxPercent] DOUBLE DEFAULT 0,
    CONSTRAINT [PK_tblTaxMaster] PRIMARY KEY ([ID]))
GO
CREATE TABLE [tblTaxType] ([ID] COUNTER, [TaxType] TEXT(50),
    CONSTRAINT [PK_tblTaxType] PRIMARY KEY ([ID]))
GO
CREATE TABLE [tblGSTTax] ([ID] COUNTER, [TaxName] TEXT(50), [TaxCode] TEXT(20), [Status] LONG DEFAULT 1,
    [CreateUser] LONG, [CreationDate] DATETIME, [ModifyUser] LONG, [ModificationDate] DATETIME,
    CONSTRAINT [PK_tblGSTTax] PRIMARY KEY ([ID]))
GO
CREATE TABLE [tblTax_HSN] ([ID] COUNTER, [HSNName] TEXT(100), [HSNCode] TEXT(20), [Status] LONG DEFAULT 1,
    [CreateUser] LONG, [CreationDate] DATETIME, [ModifyUser] LONG, [ModificationDate] DATETIME,
    CONSTRAINT [PK_tblTax_HSN] PRIMARY KEY ([ID]))
GO
-- One rate per HSN row (HSNCode = tblTax_HSN.ID) and tax (TaxCode = tblGSTTax.ID).
CREATE TABLE [tblTax_Rate] ([ID] COUNTER, [HSNCode] LONG, [TaxCode] LONG, [TaxPercentage] DOUBLE DEFAULT 0,
    [EffectiveDate] DATETIME, [CreateUser] LONG, [CreationDate] DATETIME, [ModifyUser] LONG, [ModificationDate] DATETIME,
    CONSTRAINT [PK_tblTax_Rate] PRIMARY KEY ([ID]))
GO
-- Type 1 state, 2 union territory.
CREATE TABLE [tblState] ([ID] COUNTER, [StateName] TEXT(50), [StateCode] TEXT(10), [Type] LONG, [CapitalName] TEXT(50),
    [Status] LONG DEFAULT 1, [CreateUser] LONG, [CreationDate] DATETIME, [ModifyUser] LONG, [ModificationDate] DATETIME,
    CONSTRAINT [PK_tblState] PRIMARY KEY ([ID]))
GO
CREATE TABLE [tblClient] ([ID] COUNTER, [MainName] TEXT(100), [ContactMobile] TEXT(20), [MainAddress1] TEXT(255),
    [MainAddress2] TEXT(255), [RedemPoint] DOUBLE DEFAULT 0, [Delivary] LONG DEFAULT 0, [TakeAwayStatus] LONG DEFAULT 0,
    CONSTRAINT [PK_tblClient] PRIMARY KEY ([ID]))
GO
CREATE TABLE [tblDelivaryType] ([ID] COUNTER, [NAME] TEXT(50),
    CONSTRAINT [PK_tblDelivaryType] PRIMARY KEY ([ID]))
GO
CREATE TABLE [tblDelivaryPerson] ([ID] COUNTER, [PersonName] TEXT(100), [ContactNo] TEXT(20),
    CONSTRAINT [PK_tblDelivaryPerson] PRIMARY KEY ([ID]))
GO
-- Take-away orders: Order SELF or DELIVARY; Status 2 waiting, 3 billed, 4 out for delivery, 0 closed.
CREATE TABLE [tblOrderStatus] ([ID] COUNTER, [Order] TEXT(20), [Customer_Name] TEXT(100), [Customer_mobile] TEXT(20),
    [Customer_orderDate] DATETIME, [Status] LONG, [Delivery_PersonName] TEXT(100), [Deliver_PersonNo] TEXT(20),
    CONSTRAINT [PK_tblOrderStatus] PRIMARY KEY ([ID]))
GO
-- Bills and KOTs: TranType 1 KOT, 2 counter bill, 3 table / take-away bill, 4 complimentary. PaymentMode 0 cash, 1 card.
-- Backup_tblTranMaster and tblTranMasterp keep the same columns in the same order.
CREATE TABLE [tblTranMaster] ([ID] COUNTER, [BillNo] TEXT(50), [BillDate] DATETIME, [BillTime] DATETIME,
    [TableIDNo] LONG DEFAULT 0, [TableStatus] LONG DEFAULT 0, [WaiterID] LONG DEFAULT 0, [SubTotal] DOUBLE DEFAULT 0,
    [GrandTotal] DOUBLE DEFAULT 0, [TranType] LONG, [LoginAutoID] LONG, [PaymentMode] TEXT(10), [CardNo] TEXT(30),
    [CardAmount] TEXT(20), [TakeAwayCustomerid] LONG, [TakeAway] LONG, [PointsApplied] DOUBLE DEFAULT 0,
    [disper] DOUBLE DEFAULT 0, [disamt] DOUBLE DEFAULT 0, [pointamt] DOUBLE DEFAULT 0, [bank] TEXT(50),
    [cheque_no] TEXT(30), [customer_name] TEXT(100), [customer_no] TEXT(20), [serv] DOUBLE DEFAULT 0,
    [Status] LONG, [IsVoid] LONG DEFAULT 0,
    CONSTRAINT [PK_tblTranMaster] PRIMARY KEY ([ID]))
GO
-- Lines of a bill or KOT. KotID is the KOT line a bill line came from; isbilled 1 once a KOT line is billed.
-- Backup_tblTranDetail and tblTranDetailp keep the same columns in the same order.
CREATE TABLE [tblTranDetail] ([ID] COUNTER, [TranID] LONG, [ItemID] LONG, [Qty] DOUBLE DEFAULT 0, [Rate] DOUBLE DEFAULT 0,
    [DiscountPer] DOUBLE DEFAULT 0, [DiscountAmount] DOUBLE DEFAULT 0, [TaxName] TEXT(50), [TaxPer] DOUBLE DEFAULT 0,
    [TaxAmount] DOUBLE DEFAULT 0, [ServiceCharges] DOUBLE DEFAULT 0, [Amount] DOUBLE DEFAULT 0, [KotNo] TEXT(50),
    [KotID] LONG DEFAULT 0, [CGSTPer] DOUBLE DEFAULT 0, [CGSTAmt] DOUBLE DEFAULT 0, [SGSTPer] DOUBLE DEFAULT 0,
    [SGSTAmt] DOUBLE DEFAULT 0, [IGSTPer] DOUBLE DEFAULT 0, [IGSTAmt] DOUBLE DEFAULT 0, [isbilled] LONG DEFAULT 0,
    [kotdate] DATETIME, [ServeOrder] LONG DEFAULT 0, [Order_ServeTime] DATETIME,
    CONSTRAINT [PK_tblTranDetail] PRIMARY KEY ([ID]))
GO
-- Deleted bills and cancelled KOTs, copied row for row (SELECT *) before they are removed.
CREATE TABLE [Backup_tblTranMaster] ([ID] LONG, [BillNo] TEXT(50), [BillDate] DATETIME, [BillTime] DATETIME,
    [TableIDNo] LONG DEFAULT 0, [TableStatus] LONG DEFAULT 0, [WaiterID] LONG DEFAULT 0, [SubTotal] DOUBLE DEFAULT 0,
    [GrandTotal] DOUBLE DEFAULT 0, [TranType] LONG, [LoginAutoID] LONG, [PaymentMode] TEXT(10), [CardNo] TEXT(30),
    [CardAmount] TEXT(20), [TakeAwayCustomerid] LONG, [TakeAway] LONG, [PointsApplied] DOUBLE DEFAULT 0,
    [disper] DOUBLE DEFAULT 0, [disamt] DOUBLE DEFAULT 0, [pointamt] DOUBLE DEFAULT 0, [bank] TEXT(50),
    [cheque_no] TEXT(30), [customer_name] TEXT(100), [customer_no] TEXT(20), [serv] DOUBLE DEFAULT 0,
    [Status] LONG, [IsVoid] LONG DEFAULT 0,
    CONSTRAINT [PK_Backup_tblTranMaster] PRIMARY KEY ([ID]))
GO
CREATE TABLE [Backup_tblTranDetail] ([ID] LONG, [TranID] LONG, [ItemID] LONG, [Qty] DOUBLE DEFAULT 0, [Rate] DOUBLE DEFAULT 0,
    [DiscountPer] DOUBLE DEFAULT 0, [DiscountAmount] DOUBLE DEFAULT 0, [TaxName] TEXT(50), [TaxPer] DOUBLE DEFAULT 0,
    [TaxAmount] DOUBLE DEFAULT 0, [ServiceCharges] DOUBLE DEFAULT 0, [Amount] DOUBLE DEFAULT 0, [KotNo] TEXT(50),
    [KotID] LONG DEFAULT 0, [CGSTPer] DOUBLE DEFAULT 0, [CGSTAmt] DOUBLE DEFAULT 0, [SGSTPer] DOUBLE DEFAULT 0,
    [SGSTAmt] DOUBLE DEFAULT 0, [IGSTPer] DOUBLE DEFAULT 0, [IGSTAmt] DOUBLE DEFAULT 0, [isbilled] LONG DEFAULT 0,
    [kotdate] DATETIME, [ServeOrder] LONG DEFAULT 0, [Order_ServeTime] DATETIME,
    CONSTRAINT [PK_Backup_tblTranDetail] PRIMARY KEY ([ID]))
GO
-- The bill being previewed, rewritten on every preview.
CREATE TABLE [tblTranMasterp] ([ID] LONG, [BillNo] TEXT(50), [BillDate] DATETIME, [BillTime] DATETIME,
    [TableIDNo] LONG DEFAULT 0, [TableStatus] LONG DEFAULT 0, [WaiterID] LONG DEFAULT 0, [SubTotal] DOUBLE DEFAULT 0,
    [GrandTotal] DOUBLE DEFAULT 0, [TranType] LONG, [LoginAutoID] LONG, [PaymentMode] TEXT(10), [CardNo] TEXT(30),
    [CardAmount] TEXT(20), [TakeAwayCustomerid] LONG, [TakeAway] LONG, [PointsApplied] DOUBLE DEFAULT 0,
    [disper] DOUBLE DEFAULT 0, [disamt] DOUBLE DEFAULT 0, [pointamt] DOUBLE DEFAULT 0, [bank] TEXT(50),
    [cheque_no] TEXT(30), [customer_name] TEXT(100), [customer_no] TEXT(20), [serv] DOUBLE DEFAULT 0,
    [Status] LONG, [IsVoid] LONG DEFAULT 0,
    CONSTRAINT [PK_tblTranMasterp] PRIMARY KEY ([ID]))
GO
CREATE TABLE [tblTranDetailp] ([ID] COUNTER, [TranID] LONG, [ItemID] LONG, [Qty] DOUBLE DEFAULT 0, [Rate] DOUBLE DEFAULT 0,
    [DiscountPer] DOUBLE DEFAULT 0, [DiscountAmount] DOUBLE DEFAULT 0, [TaxName] TEXT(50), [TaxPer] DOUBLE DEFAULT 0,
    [TaxAmount] DOUBLE DEFAULT 0, [ServiceCharges] DOUBLE DEFAULT 0, [Amount] DOUBLE DEFAULT 0, [KotNo] TEXT(50),
    [KotID] LONG DEFAULT 0, [CGSTPer] DOUBLE DEFAULT 0, [CGSTAmt] DOUBLE DEFAULT 0, [SGSTPer] DOUBLE DEFAULT 0,
    [SGSTAmt] DOUBLE DEFAULT 0, [IGSTPer] DOUBLE DEFAULT 0, [IGSTAmt] DOUBLE DEFAULT 0, [isbilled] LONG DEFAULT 0,
    [kotdate] DATETIME, [ServeOrder] LONG DEFAULT 0, [Order_ServeTime] DATETIME,
    CONSTRAINT [PK_tblTranDetailp] PRIMARY KEY ([ID]))
GO
-- Column order ID, Shop, three address lines, contact number, e-mail (the shop list shows them by position).
CREATE TABLE [tblShopMaster] ([ID] COUNTER, [Shop] TEXT(100), [AddressLine1] TEXT(255), [AddressLine2] TEXT(255),
    [AddressLine3] TEXT(255), [Contact_No] TEXT(20), [Email-ID] TEXT(100),
    CONSTRAINT [PK_tblShopMaster] PRIMARY KEY ([ID]))
GO
-- Raw material purchases; item_Code = tblItem.ID, Shop_ID = tblShopMaster.ID.
CREATE TABLE [tblRowMaterial] ([ID] COUNTER, [item_Code] LONG, [item_Description] TEXT(100), [Unit] TEXT(30),
    [Qty] DOUBLE DEFAULT 0, [DateOfPurchase] DATETIME, [CgstAmount] DOUBLE DEFAULT 0, [SgstAmount] DOUBLE DEFAULT 0,
    [VATAMOUNT] DOUBLE DEFAULT 0, [Amount] DOUBLE DEFAULT 0, [Total] DOUBLE DEFAULT 0, [Shop_ID] LONG,
    CONSTRAINT [PK_tblRowMaterial] PRIMARY KEY ([ID]))
GO
CREATE TABLE [tblIssuedItem] ([ID] COUNTER, [ItemCode] LONG, [item_Name] TEXT(100), [Unit] TEXT(30),
    [IssuedQty] DOUBLE DEFAULT 0, [DateOFIssued] DATETIME,
    CONSTRAINT [PK_tblIssuedItem] PRIMARY KEY ([ID]))
GO
CREATE TABLE [tblUnit] ([ID] COUNTER, [UnitName] TEXT(30),
    CONSTRAINT [PK_tblUnit] PRIMARY KEY ([ID]))
GO
CREATE TABLE [tblPrintlocation] ([ID] COUNTER, [LocationName] TEXT(50),
    CONSTRAINT [PK_tblPrintlocation] PRIMARY KEY ([ID]))
GO
CREATE TABLE [tblPrinter] ([ID] COUNTER, [PrinterName] TEXT(100), [LocationID] LONG,
    CONSTRAINT [PK_tblPrinter] PRIMARY KEY ([ID]))
GO

-- Rows a new database starts with.
INSERT INTO [tblUserLogin] ([UserAutoID], [UserName], [Password], [UserType]) VALUES (4, 'admin', 'admin', 'Admin')
GO
INSERT INTO [tblBillNo] ([Type], [BillNo]) VALUES (1, 0)
GO
INSERT INTO [tblBillNo] ([Type], [BillNo]) VALUES (2, 0)
GO
INSERT INTO [tblBillNo] ([Type], [BillNo]) VALUES (3, 0)
GO
INSERT INTO [tblServiceCharges] ([ServiceCharge]) VALUES (0)
GO
INSERT INTO [tblGSTTax] ([TaxName], [TaxCode], [Status]) VALUES ('CGST', 'CGST', 1)
GO
INSERT INTO [tblGSTTax] ([TaxName], [TaxCode], [Status]) VALUES ('SGST', 'SGST', 1)
GO
