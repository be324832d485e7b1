-- Logistics_Dispatch rows for the stand-ins: one delivered, one in transit, one the tracking API does not know.
INSERT INTO Logistics_Dispatch (LR_No, Invoice_No) VALUES ('5012345', 'INV-1001');
INSERT INTO Logistics_Dispatch (LR_No, Invoice_No) VALUES ('5012346', 'INV-1002');
INSERT INTO Logistics_Dispatch (LR_No, Invoice_No) VALUES ('5099999', 'INV-1003');
