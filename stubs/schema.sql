-- The engine database's tables that the plug-in's queries read, in plainest form; re-runnable.
DROP TABLE IF EXISTS "AchievedEvents", "UpgradeHistory", "EventTypes";
CREATE TABLE "EventTypes" ("ID" bigint PRIMARY KEY, "Code" text);
CREATE TABLE "UpgradeHistory" ("MasterDatumID" bigint PRIMARY KEY, "UpgradeId" text, "OldPlan" text, "NewPlan" text,
    "NewPrice" numeric, "SoldToParty" text, "UpgradeDate" timestamp, "UpgradeBy" text);
CREATE TABLE "AchievedEvents" ("ID" bigserial PRIMARY KEY, "MasterDatumID" bigint, "EventTypeID" bigint, "EventDate" timestamp);
