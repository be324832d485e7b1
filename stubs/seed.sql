-- Logistics_Dispatch rows for the stand-ins: one delivered, one in transit, one the tracking API does not know,
-- one sent with empty dates and weight, one whose summary comes back as text.
INSERT INTO Logistics_Dispatch (LR_No, Invoice_No) VALUES ('5012345', 'INV-1001');
INSERT INTO Logistics_Dispatch (LR_No, Invoice_No) VALUES ('5012346', 'INV-1002');
INSERT INTO Logistics_Dispatch (LR_No, Invoice_No) VALUES ('5099999', 'INV-1003');
INSERT INTO Logistics_Dispatch (LR_No, Invoice_No) VALUES ('5012347', 'INV-1004');
INSERT INTO Logistics_Dispatch (LR_No, Invoice_No) VALUES ('5012348', 'INV-1005');
