-- PostgreSQL schema of the tables the data layer (Angel.IOT3) reads and writes
create table Node (NodeID serial primary key, NodeNo int not null, UniqueID text, NodeHostFlag int, GatewayNo int not null default 0,
  ModuleID int, AreaID int not null default 0, Location text, Remark text, ProductID int not null default 0, OnlineType text,
  CreateTime timestamp not null default now(), Configuration text, Actuatorconfiguration text, Relayshowconfiguration text,
  Sensorshowconfiguration text, Beatconfiguration text, Ruletemplates text);
create view vw_iot_SensorNodeList as select NodeNo, UniqueID from Node;
create table s30_Host (HID serial primary key, UniqueID int not null, Name text, CreateTime timestamp not null default now(),
  EditTime timestamp not null default now(), ModuleID int, Nodeconfiguration text, AreaID int, ServerID int);
create table s30_MqttServer (ID serial primary key, Name text, IP text, Port int not null);
create table s30_Module (ID serial primary key, ModuleTypeID int not null, MacAddr text, HID int, States int not null default 0,
  AllAddr text, HostID int, QrImage text, Interval int, ChipSerialNumber text, ModuleTypeName text, ContactType text,
  IsCustomize boolean not null default false, IsMain boolean not null default false, ProductID int not null default 0);
create table s30_ModuleType (ID serial primary key, ModuleName text, ContactType text, ProductID int not null default 0);
create table s30_ModuleTypeInfo (ID serial primary key, ModuleTypeID int not null, Addr text, SensorTypeID int not null, Channel int not null,
  SensorName text, Unit text, Accuracy text, DrvInformation text, DefaultMarket text, Spc text);
create table s30_HostSensor (HSID serial primary key, HID int not null, ModuleID int, SAddress text, SensorNo int not null, ShortName text,
  DrvInformation text, DefaultMarket text, Spc text, IsSave boolean not null default false, CreateTime timestamp not null default now(),
  EditTime timestamp not null default now());
create table s30_HostActuator (HAID serial primary key, HID int not null, ModuleID int, Address text, DeviceNo int not null,
  DeviceType int not null, Name text, DrvInformation text, DefaultMarket text, IsUsed boolean not null default false);
create table s30_NodeSensor (ID serial primary key, NodeNo int not null, CellID int not null default 0, ModuleID int, SensorTypeID int not null,
  Channel int not null, SensorName text, Unit text, Address text);
create table s30_NodeActuator (ID serial primary key, NodeNo int not null, ActuatorObjectID int not null default 0, ModuleID int,
  DeviceNo int not null, DeviceType int not null default 0, ActuatorName text, Address text, Addr2 text, State int not null default 0);
create table s30_UserNodeCalibration (ID serial primary key, NodeNo int not null, SensorID int not null, Channel int not null, Address text,
  CalibrationText text, CreateTime timestamp not null);
create table s30_ControlAction (ID serial primary key, NodeUnique text, DeviceNos text, Mtype int not null, Tmplid int not null, Icmd text,
  Ispn text, Idays text, Itime text, Configuration text, Fssr text, NodeSensors text, Icmp text, Fvl text, Ilgc text, DeviceNosU text,
  IcmdU text, IspnU text, StartFlag int not null default 0, DeviceNames text);
create table s30_ControlRuleTemplate (ID serial primary key, TemplateID text, ContentText text);
create table ControlLog (ID serial primary key, ILogType int not null, UniqueID text, DeviceNo int not null, StartType int not null,
  StartValue int not null, RunTime int not null, EndType int not null, EndValue int not null, SendState int not null,
  CreateTime timestamp not null, EditTime timestamp, TimeSpan int not null);
create table iot_APILog (ID serial primary key, AsmxURL text, IP text, Method text, Parameters text, UseTime timestamp not null, WebURL text);
create table iot_User (ID serial primary key, Account text, AreaID int not null default 0);
create table Area (AreaID serial primary key, AreaCode text);

-- what the given SQL Server style where clauses need
create function charindex(text, text) returns int language sql immutable as 'select strpos($2, $1)';
create function text_concat(text, text) returns text language sql immutable as 'select $1 || $2';
create operator + (leftarg = text, rightarg = text, procedure = text_concat);
