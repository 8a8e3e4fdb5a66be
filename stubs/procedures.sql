-- Stand-in for the CS_* stored procedures of the MES Oracle database, written from MESHelper's calls.
-- MariaDB in sql_mode=ORACLE, loaded by stubs/start-db.sh after src/DllService/schema.sql.
-- Every parameter is IN OUT VARCHAR2 as MESHelper binds them; v_o_errmsg is null on success, else the error.
-- The pools of WiFi/BT sets and of IMEI sets that the procedures hand out live here too.
CREATE TABLE makeaddress (
    mad_id NUMBER(10) PRIMARY KEY,
    mad_makecode VARCHAR2(50),
    mad_mac VARCHAR2(50),
    mad_bt VARCHAR2(50),
    mad_code1 VARCHAR2(50),
    mad_code2 VARCHAR2(50),
    mad_code3 VARCHAR2(50),
    mad_sncode VARCHAR2(50)
);

CREATE TABLE makeimei (
    mi_id NUMBER(10) PRIMARY KEY,
    mi_makecode VARCHAR2(50),
    mi_imei1 VARCHAR2(50),
    mi_imei2 VARCHAR2(50),
    mi_imei3 VARCHAR2(50),
    mi_meid VARCHAR2(50),
    mi_netcode VARCHAR2(50),
    mi_psn VARCHAR2(50),
    mi_id1 VARCHAR2(50),
    mi_id2 VARCHAR2(50),
    mi_id3 VARCHAR2(50),
    mi_sncode VARCHAR2(50)
);

DELIMITER //

-- The SN's route check at the station v_i_sourcecode; with an MO, a new SN is bound to it.
CREATE PROCEDURE CS_CHECKSTEPSNANDMACODE(v_i_macode IN OUT VARCHAR2, v_i_sourcecode IN OUT VARCHAR2,
    v_i_sncode IN OUT VARCHAR2, v_i_usercode IN OUT VARCHAR2, v_o_macode IN OUT VARCHAR2,
    v_o_msid IN OUT VARCHAR2, v_o_errmsg IN OUT VARCHAR2)
AS
    v_stepcode VARCHAR2(50);
    v_nextstep VARCHAR2(50);
    v_msid NUMBER;
    v_count NUMBER;
BEGIN
    v_o_errmsg := NULL;
    SELECT count(1), max(sc_stepcode) INTO v_count, v_stepcode FROM source WHERE sc_code = v_i_sourcecode;
    IF v_count = 0 THEN
        v_o_errmsg := '岗位资源' || v_i_sourcecode || '不存在';
        RETURN;
    END IF;
    SELECT max(ms_id) INTO v_msid FROM makeserial WHERE ms_sncode = v_i_sncode;
    IF v_msid IS NULL THEN
        IF nvl(v_i_macode, '') = '' THEN
            v_o_errmsg := '序列号' || v_i_sncode || '不存在';
            RETURN;
        END IF;
        SELECT count(1) INTO v_count FROM make WHERE ma_code = v_i_macode;
        IF v_count = 0 THEN
            v_o_errmsg := '工单' || v_i_macode || '不存在';
            RETURN;
        END IF;
        v_msid := makeserial_seq.nextval;
        INSERT INTO makeserial(ms_id, ms_code, ms_sncode, ms_makecode, ms_prodcode, ms_craftcode, ms_nextstepcode, ms_status)
            SELECT v_msid, v_i_sncode, v_i_sncode, ma_code, ma_prodcode, ma_craftcode, v_stepcode, 0
            FROM make WHERE ma_code = v_i_macode AND rownum = 1;
    END IF;
    SELECT ms_makecode, ms_nextstepcode INTO v_o_macode, v_nextstep FROM makeserial WHERE ms_id = v_msid;
    IF nvl(v_i_macode, '') <> '' AND v_i_macode <> v_o_macode THEN
        v_o_errmsg := '序列号' || v_i_sncode || '已归属工单' || v_o_macode;
    ELSIF nvl(v_nextstep, '') <> v_stepcode THEN
        v_o_errmsg := '序列号' || v_i_sncode || '当前应在工序' || v_nextstep || ',不是' || v_stepcode;
    ELSE
        v_o_msid := v_msid;
    END IF;
END;
//

-- Records the step result and moves the SN: OK to the craft's next step (none: finished), NG stays here.
CREATE PROCEDURE CS_SETSTEPRESULT(v_i_macode IN OUT VARCHAR2, v_i_sourcecode IN OUT VARCHAR2,
    v_i_sncode IN OUT VARCHAR2, v_i_usercode IN OUT VARCHAR2, v_i_result IN OUT VARCHAR2, v_o_errmsg IN OUT VARCHAR2)
AS
    v_msid NUMBER;
    v_stepcode VARCHAR2(50);
    v_nextstep VARCHAR2(50);
BEGIN
    v_o_errmsg := NULL;
    SELECT max(ms_id) INTO v_msid FROM makeserial WHERE ms_sncode = v_i_sncode AND ms_makecode = v_i_macode;
    IF v_msid IS NULL THEN
        v_o_errmsg := '序列号' || v_i_sncode || '不属于工单' || v_i_macode;
        RETURN;
    END IF;
    SELECT max(sc_stepcode) INTO v_stepcode FROM source WHERE sc_code = v_i_sourcecode;
    INSERT INTO makeprocess(mp_id, mp_makecode, mp_maid, mp_mscode, mp_sncode, mp_stepcode, mp_stepname, mp_craftcode,
        mp_craftname, mp_result, mp_indate, mp_inman, mp_wccode, mp_linecode, mp_sourcecode, mp_snstatus)
        SELECT makeprocess_seq.nextval, ms_makecode, ma_id, ms_code, ms_sncode, sc_stepcode, sc_stepname, ma_craftcode,
            ma_craftname, v_i_result, sysdate, v_i_usercode, ma_wccode, sc_linecode, sc_code, ms_status
        FROM makeserial LEFT JOIN make ON ma_code = ms_makecode LEFT JOIN source ON sc_code = v_i_sourcecode
        WHERE ms_id = v_msid AND rownum = 1;
    IF v_i_result = 'OK' THEN
        SELECT max(cd_nextstepcode) INTO v_nextstep FROM makeserial JOIN craft ON cr_code = ms_craftcode
            AND cr_prodcode = ms_prodcode JOIN craftdetail ON cd_crid = cr_id
        WHERE ms_id = v_msid AND cd_stepcode = v_stepcode;
        UPDATE makeserial SET ms_stepcode = v_stepcode, ms_nextstepcode = v_nextstep,
            ms_status = CASE WHEN nvl(v_nextstep, '') = '' THEN 2 ELSE 1 END
        WHERE ms_id = v_msid;
    ELSE
        UPDATE makeserial SET ms_stepcode = v_stepcode, ms_nextstepcode = v_stepcode, ms_status = 3 WHERE ms_id = v_msid;
    END IF;
END;
//

-- Hands the SN a WiFi/BT set of its MO: the one it holds, else the first free one.
CREATE PROCEDURE CS_GETADDRESSBYMAKECODE(v_i_sncode IN OUT VARCHAR2, v_i_macode IN OUT VARCHAR2,
    v_o_mac IN OUT VARCHAR2, v_o_bt IN OUT VARCHAR2, v_o_code1 IN OUT VARCHAR2, v_o_code2 IN OUT VARCHAR2,
    v_o_code3 IN OUT VARCHAR2, v_o_errmsg IN OUT VARCHAR2)
AS
    v_msid NUMBER;
    v_makecode VARCHAR2(50);
    v_id NUMBER;
BEGIN
    v_o_errmsg := NULL;
    SELECT max(ms_id) INTO v_msid FROM makeserial WHERE ms_sncode = v_i_sncode;
    IF v_msid IS NULL THEN
        v_o_errmsg := '序列号' || v_i_sncode || '不存在';
        RETURN;
    END IF;
    SELECT ms_makecode INTO v_makecode FROM makeserial WHERE ms_id = v_msid;
    SELECT max(mad_id) INTO v_id FROM makeaddress WHERE mad_sncode = v_i_sncode;
    IF v_id IS NULL THEN
        SELECT min(mad_id) INTO v_id FROM makeaddress WHERE mad_makecode = v_makecode AND mad_sncode IS NULL;
    END IF;
    IF v_id IS NULL THEN
        v_o_errmsg := '工单' || v_makecode || '没有可分配的WIFI/BT地址';
        RETURN;
    END IF;
    UPDATE makeaddress SET mad_sncode = v_i_sncode WHERE mad_id = v_id;
    SELECT mad_mac, mad_bt, mad_code1, mad_code2, mad_code3 INTO v_o_mac, v_o_bt, v_o_code1, v_o_code2, v_o_code3
    FROM makeaddress WHERE mad_id = v_id;
    UPDATE makeserial SET ms_mac = v_o_mac, ms_bt = v_o_bt, ms_othcode1 = v_o_code1, ms_othcode2 = v_o_code2,
        ms_othcode3 = v_o_code3 WHERE ms_id = v_msid;
END;
//

CREATE PROCEDURE CS_SETADDRESSINFO(v_i_sncode IN OUT VARCHAR2, v_i_mac IN OUT VARCHAR2, v_i_bt IN OUT VARCHAR2,
    v_i_code1 IN OUT VARCHAR2, v_i_code2 IN OUT VARCHAR2, v_i_code3 IN OUT VARCHAR2, v_o_errmsg IN OUT VARCHAR2)
AS
    v_msid NUMBER;
BEGIN
    v_o_errmsg := NULL;
    SELECT max(ms_id) INTO v_msid FROM makeserial WHERE ms_sncode = v_i_sncode;
    IF v_msid IS NULL THEN
        v_o_errmsg := '序列号' || v_i_sncode || '不存在';
        RETURN;
    END IF;
    UPDATE makeserial SET ms_mac = v_i_mac, ms_bt = v_i_bt, ms_othcode1 = v_i_code1, ms_othcode2 = v_i_code2,
        ms_othcode3 = v_i_code3 WHERE ms_id = v_msid;
END;
//

-- Hands the SN an IMEI set of its MO: the one named by v_i_imei or v_i_netcode, else the one it holds,
-- else the first free one.
CREATE PROCEDURE CS_GETIMEIORNETCODERANGE(v_i_sncode IN OUT VARCHAR2, v_i_macode IN OUT VARCHAR2,
    v_i_imei IN OUT VARCHAR2, v_i_netcode IN OUT VARCHAR2, v_o_imei1 IN OUT VARCHAR2, v_o_imei2 IN OUT VARCHAR2,
    v_o_imei3 IN OUT VARCHAR2, v_o_meid IN OUT VARCHAR2, v_o_netcode IN OUT VARCHAR2, v_o_psn IN OUT VARCHAR2,
    v_o_id1 IN OUT VARCHAR2, v_o_id2 IN OUT VARCHAR2, v_o_id3 IN OUT VARCHAR2, v_o_errmsg IN OUT VARCHAR2)
AS
    v_msid NUMBER;
    v_makecode VARCHAR2(50);
    v_id NUMBER;
    v_count NUMBER;
BEGIN
    v_o_errmsg := NULL;
    SELECT max(ms_id) INTO v_msid FROM makeserial WHERE ms_sncode = v_i_sncode;
    IF v_msid IS NULL THEN
        v_o_errmsg := '序列号' || v_i_sncode || '不存在';
        RETURN;
    END IF;
    SELECT ms_makecode INTO v_makecode FROM makeserial WHERE ms_id = v_msid;
    IF nvl(v_i_imei, '') <> '' OR nvl(v_i_netcode, '') <> '' THEN
        SELECT max(mi_id) INTO v_id FROM makeimei WHERE mi_makecode = v_makecode
            AND (mi_imei1 = nullif(v_i_imei, '') OR mi_netcode = nullif(v_i_netcode, ''));
        IF v_id IS NULL THEN
            v_o_errmsg := 'IMEI或网标' || v_i_imei || v_i_netcode || '不存在';
            RETURN;
        END IF;
        SELECT count(1) INTO v_count FROM makeimei WHERE mi_id = v_id AND mi_sncode <> v_i_sncode;
        IF v_count > 0 THEN
            v_o_errmsg := 'IMEI或网标' || v_i_imei || v_i_netcode || '已被其他序列号使用';
            RETURN;
        END IF;
    ELSE
        SELECT max(mi_id) INTO v_id FROM makeimei WHERE mi_sncode = v_i_sncode;
        IF v_id IS NULL THEN
            SELECT min(mi_id) INTO v_id FROM makeimei WHERE mi_makecode = v_makecode AND mi_sncode IS NULL;
        END IF;
        IF v_id IS NULL THEN
            v_o_errmsg := '工单' || v_makecode || '没有可分配的IMEI';
            RETURN;
        END IF;
    END IF;
    UPDATE makeimei SET mi_sncode = NULL WHERE mi_sncode = v_i_sncode AND mi_id <> v_id;
    UPDATE makeimei SET mi_sncode = v_i_sncode WHERE mi_id = v_id;
    SELECT mi_imei1, mi_imei2, mi_imei3, mi_meid, mi_netcode, mi_psn, mi_id1, mi_id2, mi_id3
        INTO v_o_imei1, v_o_imei2, v_o_imei3, v_o_meid, v_o_netcode, v_o_psn, v_o_id1, v_o_id2, v_o_id3
    FROM makeimei WHERE mi_id = v_id;
    UPDATE makeserial SET ms_imei1 = v_o_imei1, ms_imei2 = v_o_imei2, ms_imei3 = v_o_imei3, ms_meid = v_o_meid,
        ms_netcode = v_o_netcode, ms_psn = v_o_psn, ms_othid1 = v_o_id1, ms_othid2 = v_o_id2, ms_othid3 = v_o_id3
    WHERE ms_id = v_msid;
END;
//

-- Writes the given IMEI values on the SN; a blank one keeps what is stored.
CREATE PROCEDURE CS_SETIMEIINFO(v_i_sncode IN OUT VARCHAR2, v_i_imei1 IN OUT VARCHAR2, v_i_imei2 IN OUT VARCHAR2,
    v_i_imei3 IN OUT VARCHAR2, v_i_meid IN OUT VARCHAR2, v_i_netcode IN OUT VARCHAR2, v_i_psn IN OUT VARCHAR2,
    v_i_id1 IN OUT VARCHAR2, v_i_id2 IN OUT VARCHAR2, v_i_id3 IN OUT VARCHAR2, v_o_errmsg IN OUT VARCHAR2)
AS
    v_msid NUMBER;
BEGIN
    v_o_errmsg := NULL;
    SELECT max(ms_id) INTO v_msid FROM makeserial WHERE ms_sncode = v_i_sncode;
    IF v_msid IS NULL THEN
        v_o_errmsg := '序列号' || v_i_sncode || '不存在';
        RETURN;
    END IF;
    UPDATE makeserial SET ms_imei1 = nvl(nullif(v_i_imei1, ''), ms_imei1), ms_imei2 = nvl(nullif(v_i_imei2, ''), ms_imei2),
        ms_imei3 = nvl(nullif(v_i_imei3, ''), ms_imei3), ms_meid = nvl(nullif(v_i_meid, ''), ms_meid),
        ms_netcode = nvl(nullif(v_i_netcode, ''), ms_netcode), ms_psn = nvl(nullif(v_i_psn, ''), ms_psn),
        ms_othid1 = nvl(nullif(v_i_id1, ''), ms_othid1), ms_othid2 = nvl(nullif(v_i_id2, ''), ms_othid2),
        ms_othid3 = nvl(nullif(v_i_id3, ''), ms_othid3)
    WHERE ms_id = v_msid;
END;
//

-- The board's temporary SN v_i_tsn gets its final SN v_i_sncode at this station, and the result is recorded.
CREATE PROCEDURE CS_DLLSNCHANGE(v_i_tsn IN OUT VARCHAR2, v_i_sncode IN OUT VARCHAR2, v_i_sourcecode IN OUT VARCHAR2,
    v_i_usercode IN OUT VARCHAR2, v_i_result IN OUT VARCHAR2, v_i_errcode IN OUT VARCHAR2, v_o_errmsg IN OUT VARCHAR2)
AS
    v_given VARCHAR2(50) := '';
    v_macode VARCHAR2(50);
    v_msid VARCHAR2(50);
    v_count NUMBER;
BEGIN
    v_o_errmsg := NULL;
    IF nvl(v_i_result, '') NOT IN ('OK', 'NG') THEN
        v_o_errmsg := '测试结果必须为NG或者OK';
        RETURN;
    END IF;
    IF v_i_result = 'NG' AND nvl(v_i_errcode, '') = '' THEN
        v_o_errmsg := '测试结果为NG时必须传递不良代码';
        RETURN;
    END IF;
    CS_CHECKSTEPSNANDMACODE(v_given, v_i_sourcecode, v_i_tsn, v_i_usercode, v_macode, v_msid, v_o_errmsg);
    IF v_o_errmsg IS NOT NULL THEN
        RETURN;
    END IF;
    SELECT (SELECT count(1) FROM makeserial WHERE ms_sncode = v_i_sncode)
        + (SELECT count(1) FROM makesnrelation WHERE sn = v_i_sncode) INTO v_count FROM dual;
    IF v_count > 0 THEN
        v_o_errmsg := '序列号' || v_i_sncode || '已被使用';
        RETURN;
    END IF;
    IF v_i_result = 'NG' THEN
        INSERT INTO makebad(mb_id, mb_makecode, mb_mscode, mb_sncode, mb_inman, mb_indate, mb_stepcode, mb_sourcecode,
            mb_badcode, mb_status)
            SELECT makebad_seq.nextval, ms_makecode, ms_code, ms_sncode, v_i_usercode, sysdate, sc_stepcode, sc_code,
                v_i_errcode, 0
            FROM makeserial, source WHERE ms_id = v_msid AND sc_code = v_i_sourcecode;
    END IF;
    INSERT INTO makesnrelation(sn, beforesn) VALUES (v_i_sncode, v_i_tsn);
    CS_SETSTEPRESULT(v_macode, v_i_sourcecode, v_i_tsn, v_i_usercode, v_i_result, v_o_errmsg);
END;
//

DELIMITER ;
