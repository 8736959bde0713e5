CREATE TABLE IF NOT EXISTS param (name TEXT, value TEXT);
CREATE TABLE IF NOT EXISTS users (idUsers TEXT, name TEXT, card TEXT, plate TEXT, idTimeZones TEXT);
CREATE TABLE IF NOT EXISTS holidays (date TEXT);
CREATE TABLE IF NOT EXISTS timeZones (idTimeZones TEXT, weekDay INTEGER NOT NULL DEFAULT 0, startTime TEXT, endTime TEXT);
CREATE TABLE IF NOT EXISTS devices (idDevices TEXT, name TEXT, ip TEXT, port INTEGER NOT NULL DEFAULT 0, type TEXT, deviceType TEXT,
    connectionType TEXT, enable INTEGER NOT NULL DEFAULT 1, isAdms INTEGER NOT NULL DEFAULT 0, parkingLotControler INTEGER NOT NULL DEFAULT 0,
    autenticationType INTEGER NOT NULL DEFAULT 0, timeZone TEXT, secondsLinesSwitchTemplateDynamic INTEGER NOT NULL DEFAULT 10, lastCommunication TEXT);
CREATE TABLE IF NOT EXISTS doors (idDoors INTEGER NOT NULL DEFAULT 0, idDevices TEXT, doorTypeName TEXT);
CREATE TABLE IF NOT EXISTS gates (idGates TEXT, idDevices TEXT, name TEXT, relay INTEGER NOT NULL DEFAULT 0, idTimeZones TEXT);
CREATE TABLE IF NOT EXISTS moviments (idDevices TEXT, identifier TEXT, fileName TEXT, granted INTEGER NOT NULL DEFAULT 0, date TEXT);
CREATE TABLE IF NOT EXISTS countPeople (idCountPeople INTEGER PRIMARY KEY AUTOINCREMENT, idDevices TEXT, entryValue INTEGER NOT NULL DEFAULT 0,
    exitValue INTEGER NOT NULL DEFAULT 0, type INTEGER NOT NULL DEFAULT 0, date TEXT);
CREATE TABLE IF NOT EXISTS countPeopleManualValues (idDevices TEXT, numberEntries INTEGER, numberExits INTEGER, date TEXT);
CREATE TABLE IF NOT EXISTS accessZones (idAccessZones TEXT, maxCapacity INTEGER NOT NULL DEFAULT 0, idTimeZones TEXT, idDevicesRelayControl TEXT,
    relayNumber INTEGER NOT NULL DEFAULT 0, idDevicesRelayControl2 TEXT, relayNumber2 INTEGER NOT NULL DEFAULT 0, inverse INTEGER NOT NULL DEFAULT 0,
    inverse2 INTEGER NOT NULL DEFAULT 0, lastOpenCloseStatus INTEGER NOT NULL DEFAULT 0, ignoreAutomaticClose INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS accessZonesDevices (idAccessZones TEXT, idDevices TEXT);
CREATE TABLE IF NOT EXISTS accessZonesCapacityLog (idAccessZones TEXT, closeEvent INTEGER NOT NULL DEFAULT 0, registerNumber INTEGER NOT NULL DEFAULT 0,
    maxCapacity INTEGER NOT NULL DEFAULT 0, date TEXT);
CREATE TABLE IF NOT EXISTS devicesLedPanelMessages (idDevices TEXT, message TEXT, closeEvent INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS panels (idPanels TEXT, ipAdress TEXT, port INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS parkingLots (idParkingLots TEXT, idDevices TEXT, capacity INTEGER NOT NULL DEFAULT 0, occupied INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS parkingLotsPanels (idParkingLots TEXT, idPanels TEXT);
