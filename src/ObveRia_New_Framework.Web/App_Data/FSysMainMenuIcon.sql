create table FSysMainMenuIcon (iMenuID int, sFileName nvarchar(200), sFilePath nvarchar(500))
