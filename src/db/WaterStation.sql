-- 水质自动监测站数据库（SQLite）。程序在数据库文件不存在时执行本文件建库。
-- 时间一律以文本 yyyy-MM-dd HH:mm:ss 保存。

-- 本地配置（Common.SqliteConfig）
CREATE TABLE SystemConfig (ConfigKey TEXT PRIMARY KEY, ConfigValue TEXT);

-- 监测项目配置（DBUtility.Configs）
CREATE TABLE Configs (ConfigKey TEXT NOT NULL, ItemCode TEXT NOT NULL, ConfigValue TEXT, PRIMARY KEY (ConfigKey, ItemCode));

-- 上传平台
CREATE TABLE TB_UploadServerConfig (AutoID INTEGER PRIMARY KEY AUTOINCREMENT, ServerIP TEXT, ServerPort INTEGER, InUse INTEGER DEFAULT 1, MNCode TEXT, MNPass TEXT);

-- PLC寄存器
CREATE TABLE RegisterSettings (AutoID INTEGER PRIMARY KEY AUTOINCREMENT, Address_Low INTEGER, Address_High INTEGER, RemoteCommand TEXT, RelationType TEXT, RegistType INTEGER);

-- 监测项目、单位
CREATE TABLE Item (Item_ID INTEGER PRIMARY KEY AUTOINCREMENT, Item_Name TEXT, Item_GCode TEXT, ItemMinValue REAL DEFAULT -1, ItemMaxValue REAL DEFAULT -1);
CREATE TABLE ItemUnit (Iu_ID INTEGER PRIMARY KEY AUTOINCREMENT, Iu_Name TEXT);

-- 仪器
CREATE TABLE EquipProtocol (Ep_ID INTEGER PRIMARY KEY AUTOINCREMENT, Ep_Code TEXT);
CREATE TABLE Equipment (Eq_ID INTEGER PRIMARY KEY AUTOINCREMENT, Eq_Name TEXT, Eq_ProtocolID INTEGER, Eq_Remark TEXT, Eq_ComName TEXT);
CREATE TABLE EquipItem (Ei_ID INTEGER PRIMARY KEY AUTOINCREMENT, Ei_EqID INTEGER, Ei_ItemID INTEGER, Ei_addr TEXT, Ei_IuID INTEGER, Ei_RegisterUp TEXT, Ei_RegisterLength TEXT, Ei_Number INTEGER DEFAULT 0, Ei_ProtocalVersion INTEGER DEFAULT 0);

-- 测量数据、质控数据、加标回收
CREATE TABLE RealTimeData (Rd_ID INTEGER PRIMARY KEY AUTOINCREMENT, Rd_ItemID INTEGER, Rd_DateTime TEXT, Rd_Data REAL, Rd_Flag TEXT, Rd_Channel TEXT, Rd_Upload INTEGER DEFAULT 0, MeasureGuid TEXT, OrderFrom INTEGER, ActionToDo INTEGER);
CREATE TABLE QualityData (Rd_ID INTEGER PRIMARY KEY AUTOINCREMENT, Rd_ItemID INTEGER, Rd_DateTime TEXT, Rd_Type INTEGER, Rd_Data REAL, Rd_Standard REAL, UploadFlag INTEGER NOT NULL DEFAULT 0, MeasureGuid TEXT, OrderFrom INTEGER, ActionToDo INTEGER);
CREATE TABLE QualityData5Params (Rd_ID INTEGER PRIMARY KEY AUTOINCREMENT, Rd_ItemID INTEGER, Rd_DateTime TEXT, Rd_Type INTEGER, Rd_Data REAL, Rd_Standard REAL, UploadFlag INTEGER NOT NULL DEFAULT 0);
CREATE TABLE QualityData_Hand (Rd_ID INTEGER PRIMARY KEY AUTOINCREMENT, Rd_ItemID INTEGER, Rd_DateTime TEXT, Rd_Type INTEGER, Rd_Data REAL, Rd_Standard REAL, UploadFlag INTEGER NOT NULL DEFAULT 0, MeasureGuid TEXT);
CREATE TABLE MeasureRecovery (AutoID INTEGER PRIMARY KEY AUTOINCREMENT, RD_ItemID INTEGER, RD_DataTime TEXT, C0 REAL, C1 REAL, C2 REAL, V0 REAL, V1 REAL, RATE REAL, C02 REAL, UploadFlag INTEGER NOT NULL DEFAULT 0);

-- 运行日志、仪器状态
CREATE TABLE DeviceRunLogs (AutoID INTEGER PRIMARY KEY AUTOINCREMENT, Rd_ItemID INTEGER, Rd_FlowGuid TEXT, FlowTime TEXT, FlowContent TEXT, Marks TEXT, UploadFlag INTEGER NOT NULL DEFAULT 0);
CREATE TABLE DeviceStateInfor (DeviceCode TEXT NOT NULL, StateCode TEXT NOT NULL, StateName TEXT, StateValue TEXT, ValueFrom INTEGER, IsSync INTEGER, CanSetAble INTEGER, Extend TEXT, PRIMARY KEY (DeviceCode, StateCode));

-- 测量计划（MeasureChannel为MeasureChannelEn名称，MeaItems格式：1,2,）
CREATE TABLE MeasurePlan (MP_ID INTEGER PRIMARY KEY AUTOINCREMENT, StartHour INTEGER, MeasureChannel TEXT, MeaItems TEXT);

-- 留样记录
CREATE TABLE SamplerRecord (AutoID INTEGER PRIMARY KEY AUTOINCREMENT, RecordTime TEXT, RecordContents TEXT);

-- 环境监测项及数据
CREATE TABLE MonitorItem (MI_ID INTEGER PRIMARY KEY AUTOINCREMENT, MI_ItemID INTEGER, MI_IuID INTEGER, MI_Addr INTEGER, MI_SampleFrom TEXT, MI_MinArea REAL, MI_MaxArea REAL);
CREATE TABLE EquipInfoData (Ed_ID INTEGER PRIMARY KEY AUTOINCREMENT, Ed_ItemID INTEGER, Ed_DateTime TEXT, Ed_Data REAL, Ed_Upload INTEGER DEFAULT 0);

-- PLC流程步骤（FlowType 1叶子 2父节点 3功能；FlowStepLeaves格式：*12*13*）
CREATE TABLE SystemFlowConfigs (AutoID INTEGER PRIMARY KEY AUTOINCREMENT, FlowName TEXT, FlowType INTEGER, FlowBord INTEGER, FlowStart TEXT, FlowLasted INTEGER, FlowEnd TEXT, FlowStepLeaves TEXT);
-- PLC流程集：ExpectSecs为流程集ID（配置CycledMesureFlow等）；RelyOnConfig为MeasureFlowExtral名称（如CleanBothFlow：流程异常后执行的步骤）
CREATE TABLE FlowStepTags (AutoID INTEGER PRIMARY KEY AUTOINCREMENT, FlowStepID INTEGER, IsMeasureItem INTEGER DEFAULT 0, MeasureOrderIndex INTEGER, ChannelTag TEXT, RelyOnConfig TEXT, ExpectSecs INTEGER);

-- 默认配置
INSERT INTO SystemConfig VALUES ('RunIntervalHours', '4');
INSERT INTO SystemConfig VALUES ('PumpState', '0');
INSERT INTO SystemConfig VALUES ('PLCAddress', '1');
INSERT INTO SystemConfig VALUES ('TimedCleanFlowSpanDay', '0');
INSERT INTO SystemConfig VALUES ('CleanFlowTimedHour', '02:00');
INSERT INTO SystemConfig VALUES ('TimedAlgaeRemovalFlowSpanDay', '0');
INSERT INTO SystemConfig VALUES ('AlgaeRemovalFlowTimedHour', '03:00');
INSERT INTO SystemConfig VALUES ('SamleCheckMinute', '60');
INSERT INTO SystemConfig VALUES ('SamplePortBaud', '9600');
INSERT INTO SystemConfig VALUES ('SampleDevAddr', '3');
INSERT INTO SystemConfig VALUES ('SampleLastTime', '10');
INSERT INTO SystemConfig VALUES ('SamleBottleCount', '6');
INSERT INTO SystemConfig VALUES ('SamleLastBottle', '0');
INSERT INTO SystemConfig VALUES ('SampleVols', '10');
INSERT INTO SystemConfig VALUES ('AIRConditionAdr', '01');
INSERT INTO SystemConfig VALUES ('MeterAddress', '2');
INSERT INTO SystemConfig VALUES ('AnalogToDigitalAddress', '3');
