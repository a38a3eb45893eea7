-- Stand-in for the ECONNET database on SQL Server: its tables, and each stored procedure as the
-- PostgreSQL function of the same name (see TdsServer.cs). Loaded anew by run.sh.
SET client_min_messages = warning;
DROP SCHEMA IF EXISTS econnet CASCADE;
CREATE SCHEMA econnet;
SET search_path TO econnet;

-- 사용자 / 로그인 키
CREATE TABLE dzz_user (
    id_user      varchar(20) PRIMARY KEY,
    nm_user      varchar(50),
    id_password  varchar(100) NOT NULL,
    yn_logindeny varchar(1) NOT NULL DEFAULT 'N'
);

CREATE TABLE dzz_sso_login (
    guid     varchar(32) PRIMARY KEY,
    id_user  varchar(20) NOT NULL,
    dt_login timestamp NOT NULL DEFAULT localtimestamp(0)
);

CREATE FUNCTION dzzpr_userid_select(id_user varchar, id_password varchar, yn_logindeny varchar)
RETURNS TABLE ("ID_USER" varchar, "NM_USER" varchar) LANGUAGE sql AS $$
    SELECT u.id_user, u.nm_user FROM dzz_user u
     WHERE u.id_user = $1 AND u.id_password = $2 AND u.yn_logindeny = $3
$$;

CREATE FUNCTION dzzpr_sso_login(id_user varchar, guid varchar)
RETURNS void LANGUAGE sql AS $$
    INSERT INTO dzz_sso_login (guid, id_user) VALUES ($2, $1)
$$;

-- 웹하드 공유
CREATE TABLE dzz_wh_share (
    no_guid   varchar(36) PRIMARY KEY,
    id_owner  varchar(63) NOT NULL,
    cd_prefix varchar(200) NOT NULL DEFAULT '',
    nm_share  varchar(100),
    cd_access varchar(1) NOT NULL DEFAULT 'R'
);

CREATE FUNCTION dzzpr_wh_share_ex_select(no_guid varchar)
RETURNS TABLE ("ID_OWNER" varchar, "CD_PREFIX" varchar, "NM_SHARE" varchar, "CD_ACCESS" varchar) LANGUAGE sql AS $$
    SELECT s.id_owner, s.cd_prefix, s.nm_share, s.cd_access FROM dzz_wh_share s WHERE s.no_guid = $1
$$;

-- 현장 근로자 / 출퇴근 기록
CREATE TABLE dsa_employee (
    cd_site   varchar(20) NOT NULL,
    no_emp    varchar(20) NOT NULL,
    nm_emp    varchar(50),
    no_mobile varchar(20) NOT NULL,
    PRIMARY KEY (cd_site, no_emp)
);

CREATE FUNCTION dsapr_employee_mobile_select(no_mobile varchar, cd_site varchar)
RETURNS TABLE ("CD_SITE" varchar, "NO_EMP" varchar, "NM_EMP" varchar, "NO_MOBILE" varchar) LANGUAGE sql AS $$
    SELECT e.cd_site, e.no_emp, e.nm_emp, e.no_mobile FROM dsa_employee e
     WHERE e.no_mobile = $1 AND e.cd_site = $2 ORDER BY e.no_emp
$$;

CREATE TABLE dsb_timecard (
    no_card       serial PRIMARY KEY,
    cd_site       varchar(20) NOT NULL,
    no_mobile     varchar(20) NOT NULL,
    cd_gubun      varchar(10) NOT NULL,
    no_latitude   numeric(12, 8),
    no_longitude  numeric(12, 8),
    ds_address    varchar(200),
    pic_timecard  bytea,
    pic_thumbnail bytea,
    id_insert     varchar(20),
    dt_work       date NOT NULL DEFAULT current_date,
    dt_timeregion timestamp NOT NULL DEFAULT localtimestamp(0),
    dt_insert     timestamp NOT NULL DEFAULT localtimestamp(0)
);

CREATE FUNCTION dsbpr_timecard_mobile_insert(cd_site varchar, no_mobile varchar, cd_gubun varchar, no_latitude numeric,
    no_longitude numeric, ds_address varchar, pic_timecard bytea, pic_thumbnail bytea, id_insert varchar)
RETURNS TABLE ("DT_TIMEREGION" timestamp) LANGUAGE sql AS $$
    INSERT INTO dsb_timecard (cd_site, no_mobile, cd_gubun, no_latitude, no_longitude, ds_address, pic_timecard, pic_thumbnail, id_insert)
    VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9)
    RETURNING dt_timeregion
$$;

CREATE FUNCTION dsbpr_timecard_mobile_select(cd_site varchar, dt_work varchar, cd_gubun varchar, no_mobile varchar, dt_insert varchar)
RETURNS TABLE ("CD_SITE" varchar, "NO_MOBILE" varchar, "CD_GUBUN" varchar, "NO_LATITUDE" numeric, "NO_LONGITUDE" numeric,
    "DS_ADDRESS" varchar, "DT_WORK" date, "DT_TIMEREGION" timestamp, "PIC_TIMECARD" bytea, "PIC_THUMBNAIL" bytea) LANGUAGE sql AS $$
    SELECT t.cd_site, t.no_mobile, t.cd_gubun, t.no_latitude, t.no_longitude, t.ds_address, t.dt_work, t.dt_timeregion, t.pic_timecard, t.pic_thumbnail
      FROM dsb_timecard t
     WHERE t.cd_site = $1 AND t.dt_work = $2::date
       AND ($3 = '' OR t.cd_gubun = $3) AND ($4 = '' OR t.no_mobile = $4)
       AND ($5 = '' OR t.dt_insert >= $5::timestamp)
     ORDER BY t.dt_timeregion
$$;

-- 예제 자료 (README 의 예제)
INSERT INTO dzz_user (id_user, nm_user, id_password) VALUES ('demo', '홍길동', 'demo1234');
INSERT INTO dzz_wh_share (no_guid, id_owner, cd_prefix, nm_share, cd_access)
VALUES ('5f0c6a2e-8d1b-4c3e-9a47-2b6d1e0f9c31', 'demo-share', 'inbox/', '예제 공유', 'A');
INSERT INTO dsa_employee (cd_site, no_emp, nm_emp, no_mobile) VALUES ('S001', 'E001', '김철수', '01012345678');
