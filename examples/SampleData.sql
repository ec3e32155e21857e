-- Sample data for the example and the tests: two subsystems, the two administrator groups and
-- one user (LoginID 1001) in the system administrators' group.
INSERT INTO SubSystemInfo (SubSystemID, SubSystemName, SubSystemCaption) VALUES (1, 'MSRPMain', N'主系统');
INSERT INTO SubSystemInfo (SubSystemID, SubSystemName, SubSystemCaption) VALUES (2, 'MSRPQuery', N'查询子系统');
INSERT INTO UserGroupInfo (GroupID, GroupName) VALUES (1, N'系统管理员');
INSERT INTO UserGroupInfo (GroupID, GroupName) VALUES (2, N'数据库管理员');
INSERT INTO UserInfo (LoginID, Password, Name, GroupID) VALUES ('1001', '1001', N'管理员', 1);
