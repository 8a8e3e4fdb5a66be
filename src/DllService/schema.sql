-- MES tables and sequences that MESHelper reads and writes (Oracle DDL; MariaDB loads it in sql_mode=ORACLE).
CREATE TABLE employee (
    em_code VARCHAR2(50) PRIMARY KEY,
    em_name VARCHAR2(100),
    em_password VARCHAR2(100),
    em_type VARCHAR2(20)
);

CREATE TABLE source (
    sc_code VARCHAR2(50) PRIMARY KEY,
    sc_statuscode VARCHAR2(20),
    sc_stepcode VARCHAR2(50),
    sc_stepname VARCHAR2(100),
    sc_linecode VARCHAR2(50)
);

CREATE TABLE cs$empgroup (
    eg_emcode VARCHAR2(50),
    eg_groupcode VARCHAR2(50)
);

CREATE TABLE cs$userresource (
    ur_groupcode VARCHAR2(50),
    ur_resourcecode VARCHAR2(50)
);

CREATE TABLE make (
    ma_id NUMBER(10) PRIMARY KEY,
    ma_code VARCHAR2(50),
    ma_prodcode VARCHAR2(50),
    ma_craftcode VARCHAR2(50),
    ma_craftname VARCHAR2(100),
    ma_wccode VARCHAR2(50)
);

CREATE TABLE makeserial (
    ms_id NUMBER(10) PRIMARY KEY,
    ms_code VARCHAR2(50),
    ms_sncode VARCHAR2(50),
    ms_makecode VARCHAR2(50),
    ms_prodcode VARCHAR2(50),
    ms_craftcode VARCHAR2(50),
    ms_stepcode VARCHAR2(50),
    ms_nextstepcode VARCHAR2(50),
    ms_status NUMBER(2),
    ms_checkno VARCHAR2(50),
    ms_outboxcode VARCHAR2(50),
    ms_mac VARCHAR2(50),
    ms_bt VARCHAR2(50),
    ms_othcode1 VARCHAR2(50),
    ms_othcode2 VARCHAR2(50),
    ms_othcode3 VARCHAR2(50),
    ms_imei1 VARCHAR2(50),
    ms_imei2 VARCHAR2(50),
    ms_imei3 VARCHAR2(50),
    ms_meid VARCHAR2(50),
    ms_netcode VARCHAR2(50),
    ms_psn VARCHAR2(50),
    ms_othid1 VARCHAR2(50),
    ms_othid2 VARCHAR2(50),
    ms_othid3 VARCHAR2(50)
);
CREATE SEQUENCE makeserial_seq;

CREATE TABLE makesnrelation (
    sn VARCHAR2(50),
    beforesn VARCHAR2(50)
);

CREATE TABLE step (
    st_code VARCHAR2(50) PRIMARY KEY,
    st_badgroupcode VARCHAR2(50)
);

CREATE TABLE craft (
    cr_id NUMBER(10) PRIMARY KEY,
    cr_code VARCHAR2(50),
    cr_prodcode VARCHAR2(50)
);

CREATE TABLE craftdetail (
    cd_crid NUMBER(10),
    cd_stepcode VARCHAR2(50),
    cd_nextstepcode VARCHAR2(50)
);

CREATE TABLE stepproduct (
    sp_mothercode VARCHAR2(50),
    sp_stepcode VARCHAR2(50),
    sp_soncode VARCHAR2(50)
);

CREATE TABLE makebad (
    mb_id NUMBER(10) PRIMARY KEY,
    mb_makecode VARCHAR2(50),
    mb_mscode VARCHAR2(50),
    mb_sncode VARCHAR2(50),
    mb_inman VARCHAR2(50),
    mb_indate DATE,
    mb_stepcode VARCHAR2(50),
    mb_sourcecode VARCHAR2(50),
    mb_badcode VARCHAR2(50),
    mb_badtable VARCHAR2(50),
    mb_bgcode VARCHAR2(50),
    mb_soncode VARCHAR2(50),
    mb_status NUMBER(2)
);
CREATE SEQUENCE makebad_seq;

CREATE TABLE makeprocess (
    mp_id NUMBER(10) PRIMARY KEY,
    mp_makecode VARCHAR2(50),
    mp_maid NUMBER(10),
    mp_mscode VARCHAR2(50),
    mp_sncode VARCHAR2(50),
    mp_stepcode VARCHAR2(50),
    mp_stepname VARCHAR2(100),
    mp_craftcode VARCHAR2(50),
    mp_craftname VARCHAR2(100),
    mp_kind VARCHAR2(50),
    mp_result VARCHAR2(20),
    mp_indate DATE,
    mp_inman VARCHAR2(50),
    mp_wccode VARCHAR2(50),
    mp_linecode VARCHAR2(50),
    mp_sourcecode VARCHAR2(50),
    mp_snstatus NUMBER(2),
    mp_sncheckno VARCHAR2(50),
    mp_snoutboxcode VARCHAR2(50)
);
CREATE SEQUENCE makeprocess_seq;

CREATE TABLE steptestdetail (
    std_id NUMBER(10) PRIMARY KEY,
    std_class VARCHAR2(50),
    std_sn VARCHAR2(50),
    std_makecode VARCHAR2(50),
    std_actualvalue VARCHAR2(200),
    std_testresult VARCHAR2(20),
    std_indate DATE,
    std_rescode VARCHAR2(50)
);
CREATE SEQUENCE steptestdetail_seq;
