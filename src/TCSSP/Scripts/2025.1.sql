USE [TCDB]
GO
UPDATE Version SET Major = 2025, Revision = 0
GO
