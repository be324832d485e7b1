-- OBSATOR: the tables and procedures that LogisticsTracking calls.
CREATE TABLE Logistics_Dispatch (LR_No NVARCHAR(50) PRIMARY KEY, Invoice_No NVARCHAR(50), Delivery_Status NVARCHAR(100), Delivery_Date DATETIME);
CREATE TABLE Logistics_Tracking (CNNO NVARCHAR(50) PRIMARY KEY, CNDATE DATETIME, CN_WEIGHT DECIMAL(18, 3), STATUS NVARCHAR(100), INVNO NVARCHAR(50));
CREATE TABLE Logistics_Tracking_Detail (LR_No NVARCHAR(50), Type NVARCHAR(50), Booking_Date DATETIME, Out_Date DATETIME, Source NVARCHAR(100), Destination NVARCHAR(100), Arrival_Entry DATETIME, Delivery_Date DATETIME, Transit_Status NVARCHAR(100));
GO
CREATE PROCEDURE usp_InsertLogisticsTrackingData
    @CNNO NVARCHAR(50), @CNDATE DATETIME, @CN_WEIGHT NVARCHAR(50), @STATUS NVARCHAR(100), @INVNO NVARCHAR(50),
    @LR_No NVARCHAR(50), @Type NVARCHAR(50), @Booking_Date DATETIME, @Out_Date DATETIME, @Source NVARCHAR(100),
    @Destination NVARCHAR(100), @Arrival_Entry DATETIME, @Delivery_Date DATETIME, @Transit_Status NVARCHAR(100),
    @CommandType NVARCHAR(20)
AS
IF @CommandType = 'DataShow'
BEGIN
    SELECT LR_No FROM Logistics_Dispatch WHERE Delivery_Date IS NULL;
END
IF @CommandType = 'Main'
BEGIN
    DELETE FROM Logistics_Tracking WHERE CNNO = @CNNO;
    INSERT INTO Logistics_Tracking (CNNO, CNDATE, CN_WEIGHT, STATUS, INVNO) VALUES (@CNNO, @CNDATE, @CN_WEIGHT, @STATUS, @INVNO);
END
IF @CommandType = 'Detail'
BEGIN
    DELETE FROM Logistics_Tracking_Detail WHERE LR_No = @LR_No AND Type = @Type AND Source = @Source AND Destination = @Destination;
    INSERT INTO Logistics_Tracking_Detail (LR_No, Type, Booking_Date, Out_Date, Source, Destination, Arrival_Entry, Delivery_Date, Transit_Status)
    VALUES (@LR_No, @Type, @Booking_Date, @Out_Date, @Source, @Destination, @Arrival_Entry, @Delivery_Date, @Transit_Status);
END
GO
CREATE PROCEDURE usp_Logistics_Tracking_Update
    @LRNoIn NVARCHAR(50), @InvoicNoIn NVARCHAR(50), @DeliveryStatusIn NVARCHAR(100), @DeliveryDateIn DATETIME, @Type NVARCHAR(50)
AS
UPDATE Logistics_Dispatch
SET Delivery_Status = (SELECT STATUS FROM Logistics_Tracking WHERE CNNO = Logistics_Dispatch.LR_No),
    Delivery_Date = (SELECT MAX(Delivery_Date) FROM Logistics_Tracking_Detail WHERE Logistics_Tracking_Detail.LR_No = Logistics_Dispatch.LR_No)
WHERE Delivery_Date IS NULL AND (@LRNoIn = '' OR LR_No = @LRNoIn);
GO
