/*
 * Exposes COM-callable operations for a production line: checking a serial number against a
 * station, handing out and recording WIFI/BT and IMEI style codes, reading back assigned codes,
 * logging test results and moving a serial to its next step. Most public methods check the serial
 * is not empty, pack inputs into a string array and call an Oracle stored procedure through
 * CallProcedure. They treat an empty or "null" error text as success. The rest build SQL text and
 * run it through the private query and update helpers at the end. Those helpers share one
 * connection, one command field and one SQL builder, so calls on one instance must not overlap.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Data.Sql;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Text;
using Oracle.ManagedDataAccess.Client;
using System.ComponentModel;

namespace SydaDor.eMES.DLLService
{
   /// <summary>
   /// Registers the class for COM under a fixed GUID and ProgId, with IMESHelper as its event
   /// source interface. ClassInterfaceType.None means COM clients reach it only through the
   /// interfaces it implements, not a generated class interface.
   /// </summary>
   [Guid("41EAB546-6EF4-464A-895A-9C34013A5D8C"),
   ComSourceInterfaces(typeof(IMESHelper)),
   ClassInterface(ClassInterfaceType.None),
   ProgId("DllService.MESHelper")]
   public class MESHelper : IMESHelper
    {
        /// <summary>
        /// Shared connection used by most helpers; the retry blocks in the select helpers replace
        /// it with a freshly opened one when a fill fails.
        /// </summary>
        private OracleConnection connection;
        /// <summary>
        /// Shared builder for multi-part SQL text; each method that uses it clears it first (Clear
        /// or Length = 0), since it still holds the previous statement.
        /// </summary>
        private StringBuilder sql = new StringBuilder();
        private List<string> sqls = new List<string>();
        /// <summary>
        /// Taken from the MES_CONNECTION environment variable when set, otherwise from the built-in
        /// default; every reconnect and every transaction connection is built from this value.
        /// </summary>
        string ConnectionStrings = Environment.GetEnvironmentVariable("MES_CONNECTION") ?? "Data Source=192.168.230.200/orcl;User ID=MES;PassWord=<password>;";
        /// <summary>
        /// Reassigned by each helper call to the command it is about to run and disposed at the end
        /// of that call, so it holds no state between calls.
        /// </summary>
        OracleCommand command = null;

        public MESHelper()
        {
            // Only creates the connection; Reconnect opens it on the first command that finds it
            // closed.
            connection = new OracleConnection(ConnectionStrings);
        }

        #region 对外提供的方法
        /// <summary>
        /// 序列号对应工序检测
        /// </summary>
        /// <returns></returns>
        [Description("序列号对应工序检测")]
        public bool CheckRoutePassed(string iSN, string iResCode, out string oErrMessage)
        {
            // Only an empty string is rejected here; a null serial is passed on to the procedure.
            if (iSN == "")
            {
                oErrMessage = "SN不能为空";
                return false;
            }
            else
            {
                oErrMessage = "";
                // Slots line up by index with paramName below: the work order and user go in
                // empty, and slots 4 to 6 are outputs that start empty, with the error text ending
                // up in slot 6.
                string[] param = { ""
                                 , iResCode
                                 , iSN
                                 ,""
                                 ,""
                                 ,""
                                 ,oErrMessage };
                string[] paramName = { "v_i_macode"
                                     , "v_i_sourcecode"
                                     , "v_i_sncode"
                                     , "v_i_usercode"
                                     , "v_o_macode"
                                     , "v_o_msid"
                                     , "v_o_errmsg" };

                // CallProcedure writes every parameter value back into param, which is why the
                // error text is read from index 6 afterwards.
                CallProcedure("CS_CHECKSTEPSNANDMACODE", paramName, ref param);

                oErrMessage = param[6];

                // The procedure's error output may come back as an empty string or as the text
                // "null"; both count as the serial passing the station's check.
                if (string.IsNullOrEmpty(oErrMessage) || oErrMessage == "null")
                    return true;
                else
                    return false;
            }

        }

        /// <summary>
        /// Looks for an employee row matching both code and password; any row at all counts as a
        /// valid login.
        /// </summary>
        private bool CheckUserLogin(string iUserCode, string iPassWord, out string oErrorMessage)
        {
            oErrorMessage = "";
            string sql = "select em_code from employee where em_code=:UserName and em_password =:PassWord";
            // The values are bound to :UserName and :PassWord in the order ExecuteSql finds the
            // colon names in the SQL text.
            DataTable dt = (DataTable)ExecuteSql(sql, "select", new object[] { iUserCode, iPassWord });

            if (dt.Rows.Count > 0)
                return true;
            else
            {
                oErrorMessage = "用户名或者密码不正确!";
                return false;
            }

        }

        /// <summary>
        /// 验证身份信息
        /// </summary>
        /// <returns></returns>
        [Description("验证身份信息")]
        public bool CheckUserAndResourcePassed(string iUserCode, string iResCode, string iPassWord, out string oErrMessage)
        {
            oErrMessage = "";

            // All three inputs are required before any database work; only empty strings are
            // caught here, not nulls.
            if (iUserCode == "" || iPassWord == "" || iResCode == "")
            {
                oErrMessage = "用户名,密码,岗位资源必须填写";
                return false;
            }
            // If the login fails, CheckUserLogin has already set the message and control drops to
            // the final return false.
            if (CheckUserLogin(iUserCode, iPassWord, out oErrMessage))
            {
                // Reads the employee again to get its type, which decides between the admin rule
                // and the group rule below.
                string sql = "select em_code,em_type,em_name from employee where em_code=:UserName ";
                DataTable dt1 = (DataTable)ExecuteSql(sql, "select", new object[] { iUserCode });

                if (dt1.Rows.Count > 0)
                {
                    string name = dt1.Rows[0]["em_name"].ToString();
                    string em_type = dt1.Rows[0]["em_type"].ToString();
                    if (iResCode == "")
                    {
                        oErrMessage = "岗位资源不允许为空";
                        return false;
                    }
                    else
                    {
                        // Admins may use any resource that exists and has status AUDITED; other
                        // users are limited to resources granted to one of their groups.
                        if (em_type == "admin")
                        {
                            // The resource code is quote-escaped before being put in the
                            // condition; CheckExist returns true when count(1) is above zero.
                            if (this.CheckExist("Source", "sc_code='" + EscapeSqlValue(iResCode) + "' and sc_statuscode='AUDITED'"))
                            {
                                return true;
                            }
                            else
                            {
                                oErrMessage = "岗位资源编号错误或者未审核！";
                                return false;
                            }
                        }
                        else
                        {
                            // Lists every audited resource code granted to any group the employee
                            // belongs to; duplicates are possible when several groups grant the
                            // same resource.
                            dt1 = getFieldsDatasByCondition("cs$empgroup left join cs$userresource on ur_groupcode=eg_groupcode left join source on ur_resourcecode=sc_code"
                                                         , new string[] { "ur_resourcecode" }, "eg_emcode = '" + EscapeSqlValue(iUserCode) + "' and sc_statuscode='AUDITED'");
                            if (dt1.Rows.Count > 0)
                            {
                                // A linear scan for an exact, case-sensitive match with the
                                // requested resource; the first match returns true.
                                for (int i = 0; i < dt1.Rows.Count; i++)
                                {
                                    if (dt1.Rows[i]["ur_resourcecode"].ToString() == iResCode)
                                        return true;
                                }
                                // Reached when the user has audited resources but none equals
                                // iResCode, as opposed to having no audited resources at all.
                                oErrMessage = "用户不处于当前资源所属分组!";
                            }
                            else
                                oErrMessage = "岗位资源编号错误或者未审核！";

                        }
                    }
                }
                else
                    oErrMessage = "用户不存在!";
            }

            // Every path that has not returned true ends here with oErrMessage already set.
            return false;

        }

        /// <summary>
        /// 分配Wifi,BT地址
        /// </summary>
        /// <returns></returns>
        [Description("分配MAC和BT信息")]
        public bool GetAddressRangeByMO(string iSN, out string oWIFI, out string oBT, out string oCode1, out string oCode2, out string oCdoe3, out string oErrMessage)
        {
            oWIFI = "";
            oBT = "";
            oCode1 = "";
            oCode2 = "";
            oCdoe3 = "";

            if (iSN == "")
            {
                oErrMessage = "SN不能为空";
                return false;
            }
            else
            {
                oErrMessage = "";
                string mo;
                // The result of the work order lookup is not checked; if it fails, mo stays empty
                // and its error text becomes the initial value of v_o_errmsg.
                GetRcardMOInfo(iSN, out mo, out oErrMessage);
                // Serial and work order are the inputs; slots 2 to 7 are outputs for WIFI, BT,
                // three extra codes and the error text.
                string[] param = { iSN
                                 , mo
                                 , oWIFI
                                 ,oBT
                                 ,oCode1
                                 ,oCode2
                                 ,oCdoe3
                                 ,oErrMessage};
                string[] paramName = { "v_i_sncode"
                                     , "v_i_macode"
                                     , "v_o_mac"
                                     , "v_o_bt"
                                     , "v_o_code1"
                                     , "v_o_code2"
                                     , "v_o_code3"
                                     , "v_o_errmsg" };

                // CS_GETADDRESSBYMAKECODE assigns the codes; each output is read back from its
                // slot by the same index used when packing.
                this.CallProcedure("CS_GETADDRESSBYMAKECODE", paramName, ref param);

                oWIFI = param[2];
                oBT = param[3];
                oCode1 = param[4];
                oCode2 = param[5];
                oCdoe3 = param[6];
                oErrMessage = param[7];

                // Success again means no error text, or the text "null", from the procedure.
                if (string.IsNullOrEmpty(oErrMessage) || oErrMessage == "null")
                    return true;
                else
                    return false;
            }

        }

        /// <summary>
        /// 分配IMEI和NetCode
        /// </summary>
        /// <returns></returns>
        [Description("分配IMEI和NetCode信息")]
        public bool GetMEIOrNetCodeRange(string iSN, string iIMEI1, string iNetCode, out string oIMEI1, out string oIMEI2, out string oMEID, out string oNetCode, out string oPSN, out string oID1, out string oID2, out string oID3, out string oID4, out string oID5, out string oErrMessage)
        {
            // All outputs start empty so the caller gets a defined value on the early return and
            // for values the procedure does not fill.
            oIMEI1 = "";
            oIMEI2 = "";
            oMEID = "";
            oNetCode = "";
            oPSN = "";
            oID1 = "";
            oID2 = "";
            oID3 = "";
            oID4 = "";
            oID5 = "";

            if (iSN == "")
            {
                oErrMessage = "SN不能为空";
                return false;
            }
            else
            {
                oErrMessage = "";
                // Fourteen slots matching paramName: serial, empty work order, the IMEI and
                // network code inputs, then outputs, with slot 6 feeding v_o_imei3 and slot 13
                // holding the error text.
                string[] param = { iSN
                                 , ""
                                 , iIMEI1
                                 ,iNetCode
                                 ,oIMEI1
                                 ,oIMEI2
                                 ,""
                                 ,oMEID
                                 ,oNetCode
                                 ,oPSN
                                 ,oID1
                                 ,oID2
                                 ,oID3
                                 ,oErrMessage};
                string[] paramName = { "v_i_sncode"
                                     , "v_i_macode"
                                     , "v_i_imei"
                                     , "v_i_netcode"
                                     , "v_o_imei1"
                                     , "v_o_imei2"
                                     , "v_o_imei3"
                                     , "v_o_meid"
                                     , "v_o_netcode"
                                     , "v_o_psn"
                                     , "v_o_id1"
                                     , "v_o_id2"
                                     , "v_o_id3"
                                     , "v_o_errmsg" };

                this.CallProcedure("CS_GETIMEIORNETCODERANGE", paramName, ref param);

                // Slot 6 (the v_o_imei3 output) is not copied to any parameter, and oID4 and oID5
                // keep the empty value set at the top.
                oIMEI1 = param[4];
                oIMEI2 = param[5];
                oMEID = param[7];
                oNetCode = param[8];
                oPSN = param[9];
                oID1 = param[10];
                oID2 = param[11];
                oID3 = param[12];
                oErrMessage = param[13];

                if (string.IsNullOrEmpty(oErrMessage) || oErrMessage == "null")
                    return true;
                else
                    return false;
            }
        }


        /// <summary>
        /// 获取序列号对应工单
        /// </summary>
        /// <returns></returns>
        [Description("获取序列号对应工单信息")]
        public bool GetRcardMOInfo(string iSN, out string oMoCode, out string oErrMessage)
        {
            // Empty until a work order is found, so callers that ignore the return value still see
            // an empty string on failure.
            oMoCode = "";
            if (iSN == "")
            {
                oErrMessage = "SN不能为空";
                return false;
            }
            else
            {
                oErrMessage = "";
                sql.Clear();
                // Takes the highest makeserial id among rows whose serial is either iSN itself or
                // any earlier serial linked to it in makesnrelation, skipping links whose earlier
                // serial is a single space.
                sql.Append("select max(ms_id) from makeserial where ms_sncode in (select '" + EscapeSqlValue(iSN) + "' from dual union select ");
                sql.Append("beforesn from makesnrelation where sn='" + EscapeSqlValue(iSN) + "' and beforesn<>' ')");
                // No bind values are passed, so ExecuteSql skips its colon-name parsing and runs
                // the text as built.
                DataTable mkserial = (DataTable)ExecuteSql(sql.ToString(),"select");
                // An aggregate query always returns one row; with no match the value is database
                // NULL, which ToString turns into an empty string.
                string msid = mkserial.Rows[0][0].ToString();

                // With an empty msid the condition becomes ms_id='', which Oracle treats as NULL
                // and matches nothing, so "" comes back and the error branch runs.
                oMoCode = getFieldDataByCondition("MakeSerial", "ms_makecode", "ms_id='" + msid + "'").ToString();
                if (oMoCode != "")
                    return true;
                else
                {
                    // The message is built from the raw serial.
                    oErrMessage = "序列号:" + iSN + " 未归属工单";
                    return false;
                }

            }

        }



        /// <summary>
        /// 获取已分配的信息
        /// </summary>
        /// <returns></returns>
        [Description("查询已分配的信息")]
        public bool GetMobileAllInfo(string iSN, out string oWIFI, out string oBT, out string oCode1, out string oCode2, out string oCode3, out string oIMEI1, out string oIMEI2, out string oMEID, out string oNetCode, out string oPSN, out string oID1, out string oID2, out string oID3, out string oID4, out string oID5, out string oErrMessage)
        {
            oBT = "";
            oMEID = "";
            oWIFI = "";
            oPSN = "";
            oNetCode = "";
            oIMEI1 = "";
            oIMEI2 = "";
            oCode1 = "";
            oCode2 = "";
            oCode3 = "";
            oID1 = "";
            oID2 = "";
            oID3 = "";
            oID4 = "";
            oID5 = "";

            if (iSN == "")
            {
                oErrMessage = "SN不能为空";
                return false;
            }
            else
            {
                // Unlike GetRcardMOInfo, this looks only at rows for the exact serial, not at
                // linked earlier serials.
                string msid = getFieldDataByCondition("makeserial", "max(ms_id)", "ms_sncode='" + EscapeSqlValue(iSN) + "'").ToString();

                if (msid != "")
                {

                    // getFieldsDataByCondition appends rownum=1, so at most one row comes back;
                    // ms_imei3 is read in but not copied to any output.
                    DataTable dt1 = getFieldsDataByCondition("MakeSerial", new string[] { "ms_id"
                                                                                        , "ms_mac"
                                                                                        , "ms_bt"
                                                                                        , "ms_meid"
                                                                                        , "ms_netcode"
                                                                                        , "ms_psn"
                                                                                        , "ms_imei1"
                                                                                        , "ms_imei2"
                                                                                        , "ms_imei3"
                                                                                        , "ms_othcode1"
                                                                                        , "ms_othcode2"
                                                                                        , "ms_othcode3"
                                                                                        , "ms_othid1"
                                                                                        , "ms_othid2"
                                                                                        , "ms_othid3" }, "ms_id='" + msid + "'");
                    // An empty msid (no matching serial) or a row vanishing between the two
                    // queries both end in the "does not exist" message.
                    if (dt1.Rows.Count > 0)
                    {
                        oWIFI = dt1.Rows[0]["ms_mac"].ToString();
                        oBT = dt1.Rows[0]["ms_bt"].ToString();
                        oPSN = dt1.Rows[0]["ms_psn"].ToString();
                        oNetCode = dt1.Rows[0]["ms_netcode"].ToString();
                        oMEID = dt1.Rows[0]["ms_meid"].ToString();
                        oIMEI1 = dt1.Rows[0]["ms_imei1"].ToString();
                        oIMEI2 = dt1.Rows[0]["ms_imei2"].ToString();
                        oCode1 = dt1.Rows[0]["ms_othcode1"].ToString();
                        oCode2 = dt1.Rows[0]["ms_othcode2"].ToString();
                        oCode3 = dt1.Rows[0]["ms_othcode3"].ToString();

                        // oID4 and oID5 are not filled from any column and stay empty.
                        oID1 = dt1.Rows[0]["ms_othid1"].ToString();
                        oID2 = dt1.Rows[0]["ms_othid2"].ToString();
                        oID3 = dt1.Rows[0]["ms_othid3"].ToString();

                        oErrMessage = "";
                        return true;
                    }
                    else
                    {
                        oErrMessage = "序列号" + iSN + "不存在";
                        return false;
                    }
                }
                else
                {
                    oErrMessage = "序列号" + iSN + "不存在";
                    return false;
                }
            }
        }

        /// <summary>
        /// Records one process history row for a serial at a station: the station's step and line
        /// are looked up first, then an insert-select copies work order and serial details from
        /// make and makeserial.
        /// </summary>
        private void InsertMakeProcess(string iSnCode, string iMakeCode, string iSourceCode, string iMPKind, string result, string iUserCode)
        {
            string stepCode = "";
            string stepName = "";
            string lineCode = "";
            // If the resource code is not found, the three values stay empty and the insert's
            // st_code='' condition matches no row.
            this.GetStepCodeAndNameAndLineBySource(iSourceCode, ref stepCode, ref stepName, ref lineCode);

            //更新工序明细
            this.sql.Length = 0;

            // The insert-select writes a row only where a make row, its makeserial row for this
            // serial and a step row for the station's step all line up.
            this.sql.Append("insert into MakeProcess(mp_id,mp_makecode,mp_maid, mp_mscode,mp_sncode,mp_stepcode,mp_stepname,");
            this.sql.Append("mp_craftcode,mp_craftname,mp_kind,mp_result,mp_indate,mp_inman,mp_wccode,mp_linecode,mp_sourcecode,mp_snstatus,mp_sncheckno,mp_snoutboxcode)");
            this.sql.Append("select MakeProcess_seq.nextval, ma_code,ma_id,ms_code,ms_sncode,'" + stepCode + "','" + stepName + "',");
            this.sql.Append("ma_craftcode,ma_craftname,'" + iMPKind + "','" + result + "',sysdate,'" + iUserCode + "',ma_wccode,'" + lineCode + "','" + iSourceCode + "',");
            this.sql.Append("ms_status,ms_checkno,ms_outboxcode from make left join makeserial on ms_makecode=ma_code left join step on st_code=ms_stepcode ");
            this.sql.Append("where ms_sncode='" + iSnCode + "' and ma_code='" + iMakeCode + "' and st_code='" + stepCode + "'");
            // The empty values array means the statement runs with no bind parameters.
            ExecuteSql(sql.ToString(), "insert", new object[] { });

        }

        /// <summary>
        /// 写入信息
        /// </summary>
        /// <returns></returns>
        [Description("写入SN的Wifi,BT信息")]
        public bool SetAddressInfo(string iSN, string iWIFI, string iBT, string iCode1, string iCode2, string iCode3, out string oErrMessage)
        {
            // Only an empty serial is rejected locally; the validity of the codes is left to the
            // procedure.
            if (iSN == "")
            {
                oErrMessage = "SN不能为空";
                return false;
            }
            else
            {
                oErrMessage = "";
                // Six inputs followed by the error output at index 6, matched by position to
                // paramName.
                string[] param = { iSN
                                 , iWIFI
                                 , iBT
                                 ,iCode1
                                 ,iCode2
                                 ,iCode3
                                 ,oErrMessage };

                string[] paramName = { "v_i_sncode"
                                     , "v_i_mac"
                                     , "v_i_bt"
                                     , "v_i_code1"
                                     , "v_i_code2"
                                     , "v_i_code3"
                                     , "v_o_errmsg" };

                CallProcedure("CS_SETADDRESSINFO", paramName, ref param);

                // The procedure's error text comes back in the last slot and decides the result
                // below.
                oErrMessage = param[6];

                if (string.IsNullOrEmpty(oErrMessage) || oErrMessage == "null")
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// 往下设
        /// </summary>
        /// <returns></returns>
        [Description("序列号跳到下一 步")]
        public bool SetStepFinish(string iMakeCode, string iSourceCode, string iSN, string iMPKind, string iResult, string iUserCode, string iErrCode, out string oErrMessage)
        {
            if (iSN == "")
            {
                oErrMessage = "SN不能为空";
                return false;
            }
            else
            {
                oErrMessage = "";
                // Current step of this serial within the given work order; empty when no such row
                // exists.
                string stepCode = this.getFieldDataByCondition("Makeserial", "ms_stepcode", "ms_sncode='" + EscapeSqlValue(iSN) + "' and ms_makecode='" + EscapeSqlValue(iMakeCode) + "'").ToString();
                // The step that the reporting station belongs to, looked up from its resource
                // code.
                string sourceStepCode = this.GetStepCodeBySource(iSourceCode);
                // Defect group configured for the station's step; copied into each makebad row
                // written for an NG result.
                string bad = this.getFieldDataByCondition("step", "st_badgroupcode", "st_code='" + sourceStepCode + "'").ToString();
                // Only "OK" and "NG" are accepted, compared case-sensitively; anything else
                // returns before the final step result is sent.
                switch (iResult)
                {
                    case "OK":
                        break;
                    case "NG":
                        // An NG result without defect codes is refused before anything is written.
                        if (iErrCode == "")
                        {
                            oErrMessage = "测试结果为NG时必须传递不良代码";
                            return false;
                        }
                        else
                        {
                            // Comma-separated defect codes each give one makebad row; for example
                            // "E01,E02" produces two inserts differing only in mb_badcode.
                            string[] errCodes = iErrCode.Split(',');

                            sql.Length = 0;
                            // Insert-select template copying work order and serial details;
                            // :bc_code is a text placeholder that is replaced below, not a bound
                            // parameter.
                            sql.Append("insert into makebad(mb_id,mb_makecode,mb_mscode,mb_sncode,mb_inman,mb_indate,mb_stepcode");
                            sql.Append(",mb_sourcecode,mb_badcode,mb_badtable,mb_bgcode,mb_soncode,mb_status) select makebad_seq.nextval");
                            sql.Append(",ma_code,ms_code,ms_sncode,'" + EscapeSqlValue(iUserCode) + "',sysdate,'" + sourceStepCode + "','" + EscapeSqlValue(iSourceCode) + "',:bc_code,'',");
                            sql.Append("'" + bad + "',sp_soncode,'0' from make left join makeSerial on ms_makecode=ma_code left join stepProduct on ");
                            sql.Append("sp_mothercode=ma_prodcode and sp_stepcode=ms_nextstepcode where ms_sncode='" + EscapeSqlValue(iSN) + "' and ms_makecode='" + EscapeSqlValue(iMakeCode) + "'");

                            // One statement per defect code is built from the same template, with
                            // the code quote-escaped and quoted in place of :bc_code.
                            System.Collections.Generic.List<string> SQLS = new System.Collections.Generic.List<string>();
                            for (int i = 0; i < errCodes.Length; i++)
                            {
                                SQLS.Add(sql.ToString().Replace(":bc_code", "'" + EscapeSqlValue(errCodes[i]) + "'"));
                            }

                            // All defect rows are written on a separate connection in one
                            // transaction, so either every code is recorded or none is.
                            this.ExecuteSQLTran(SQLS.ToArray());
                            // Marks the serial as status 3 after the defect rows; this update runs
                            // on the shared connection, outside the transaction above.
                            ExecuteSql("update makeserial set ms_status='3' where ms_sncode='" + EscapeSqlValue(iSN) + "' and ms_makecode='" + EscapeSqlValue(iMakeCode) + "'", "update", new object[] { });
                        }
                        break;
                    default:
                        oErrMessage = "测试结果必须为NG或者OK";
                        return false;
                }

                // The reset below runs only for an OK result reported at the step the serial is
                // currently on.
                if (stepCode == sourceStepCode && iResult == "OK")
                {
                    DataTable dt1 = this.getFieldsDataByCondition("makeserial",
                        new string[] { "ms_status", "ms_craftcode", "ms_prodcode" }, "ms_sncode='" + EscapeSqlValue(iSN) + "' and ms_makecode='" + EscapeSqlValue(iMakeCode) + "'");
                    if (dt1.Rows.Count > 0)
                    {
                        string msStatus = dt1.Rows[0]["ms_status"].ToString();
                        string ms_craftcode = dt1.Rows[0]["ms_craftcode"].ToString();
                        string ms_prodcode = dt1.Rows[0]["ms_prodcode"].ToString();

                        // Status 3 is the value the NG branch sets; an OK at the same step clears
                        // it.
                        if (msStatus == "3")
                        {
                            // Finds the step after the station's step in the serial's craft route
                            // for its product; empty if no route row matches.
                            string nextStep = this.getFieldDataByCondition("craft left join craftdetail on cr_id=cd_crid ",
                                        "cd_nextstepcode", "cr_code='" + ms_craftcode + "' and cr_prodcode='" + ms_prodcode + "' and cd_stepcode='" + sourceStepCode + "'").ToString();

                            // Puts the serial back to status 1 with the next step found above.
                            this.UpdateByCondition("makeserial", "ms_status=1,ms_nextstepcode='" + nextStep + "'", "ms_sncode='" + EscapeSqlValue(iSN) + "' and ms_makecode='" + EscapeSqlValue(iMakeCode) + "'");
                            // Marks all of this serial's defect rows in the work order with status
                            // -1.
                            this.UpdateByCondition("makebad", "mb_status=-1", "mb_sncode='" + EscapeSqlValue(iSN) + "' and mb_makecode='" + EscapeSqlValue(iMakeCode) + "'");
                        }
                    }
                }

                // Both OK and NG end by sending the result to CS_SETSTEPRESULT, whose error text
                // becomes the outcome.
                return this.CS_SetFinish(iMakeCode, iSourceCode, iSN, iUserCode, iResult, out oErrMessage);

            }

        }

        /// <summary>
        /// 传递测试结果
        /// </summary>
        /// <returns></returns>
        [Description("设置测试结果，结果必须为NG或者OK")]
        public bool SetMobileData(string iTSN, string iSN, string iSourceCode, string iOperater, string iResult, string iErrCode, string flag, out string oErrorMessage)
        {
            // Both the test serial and the serial are required; everything else goes to the
            // procedure unchecked.
            oErrorMessage = "";
            if (iTSN == "")
            {
                oErrorMessage = "TSN不能为空";
                return false;
            }
            if (iSN == "")
            {
                oErrorMessage = "SN不能为空";
                return false;
            }

            // Six inputs in order plus the error output at index 6; the flag argument is not
            // passed on.
            string[] param = { iTSN
                                 , iSN
                                 , iSourceCode
                                 , iOperater
                                 , iResult
                                 , iErrCode
                                 ,oErrorMessage  };
            string[] paramName = { "v_i_tsn"
                                     , "v_i_sncode"
                                     , "v_i_sourcecode"
                                     , "v_i_usercode"
                                     , "v_i_result"
                                     , "v_i_errcode"
                                     ,"v_o_errmsg"
                                     };

            // CS_DLLSNCHANGE receives the result and defect code and reports problems through
            // v_o_errmsg.
            this.CallProcedure("CS_DLLSNCHANGE", paramName, ref param);

            oErrorMessage = param[6];

            if (string.IsNullOrEmpty(oErrorMessage) || oErrorMessage == "null")
                return true;
            else
                return false;
        }



        /// <summary>
        /// 往下设
        /// </summary>
        /// <returns></returns>
        private bool CS_SetFinish(string iMakeCode, string iSourceCode, string iSN, string iUserCode, string iResult, out string oErrMessage)
        {
            // Sends the step result for a serial at a station to CS_SETSTEPRESULT; called from
            // SetStepFinish after any defect handling.
            if (iSN == "")
            {
                oErrMessage = "SN不能为空";
                return false;
            }
            else
            {
                oErrMessage = "";
                string[] param = { iMakeCode
                                 , iSourceCode
                                 , iSN
                                 , iUserCode
                                 , iResult
                                 , oErrMessage 
                                 };
                string[] paramName = { "v_i_macode"
                                     , "v_i_sourcecode"
                                     , "v_i_sncode"
                                     , "v_i_usercode"
                                     , "v_i_result"
                                     , "v_o_errmsg" };

                // The error output sits at index 5, the last slot.
                CallProcedure("CS_SETSTEPRESULT", paramName, ref param);

                oErrMessage = param[5];

                if (string.IsNullOrEmpty(oErrMessage) || oErrMessage == "null")
                    return true;
                else
                    return false;
            }

        }

        /// <summary>
        /// 写入信息
        /// </summary>
        /// <returns></returns>
        [Description("设置测试结果")]
        public bool SetTestDetail(string iSN, string iTestResult, string iResCode, string[] iTestDetail, out string oErrMessage)
        {
            // This method also rejects a null serial, which the others let through.
            if (iSN == "" || iSN == null)
            {
                oErrMessage = "SN不能为空";
                return false;
            }
            else
            {
                oErrMessage = "";
                string mo;
                // The serial must belong to a work order; the lookup's error text is returned
                // unchanged on failure.
                if (!GetRcardMOInfo(iSN, out mo, out oErrMessage))
                    return false;
                sql.Length = 0;

                // All detail rows go in one anonymous PL/SQL block, so a single round trip inserts
                // them all.
                sql.Append("begin ");
                // iTestDetail must not be null; each element becomes one row.
                for (int i = 0; i < iTestDetail.Length; i++)
                {
                    sql.Append("Insert into STEPTESTDETAIL (STD_ID,STD_CLASS,STD_SN,STD_MAKECODE,STD_ACTUALVALUE,STD_TESTRESULT,STD_INDATE,STD_RESCODE)");
                    // The class is ITEM plus the array index, so two details give ITEM0 and ITEM1,
                    // both with the same overall result, resource and work order.
                    sql.Append("values(STEPTESTDETAIL_SEQ.nextval,'ITEM" + i + "','" + EscapeSqlValue(iSN) + "','" + EscapeSqlValue(mo) + "','" + EscapeSqlValue(iTestDetail[i]) + "','" + EscapeSqlValue(iTestResult) + "',sysdate,'" + EscapeSqlValue(iResCode) + "');");
                }
                sql.Append("end;");

                // Returns true once the block has run; a database error surfaces as an exception,
                // not as false.
                ExecuteSql(sql.ToString(), "insert", new object[] { });

                return true;
            }
        }

        /// <summary>
        /// 写入信息
        /// </summary>
        /// <returns></returns>
        [Description("设置IMEI信息")]
        public bool SetIMEIInfo(string iSN, string iIMEI1,out string oErrMessage)
        {
            if (iSN == "")
            {
                oErrMessage = "SN不能为空";
                return false;
            }
            else
            {
                oErrMessage = "";
                // Only the serial and first IMEI are supplied; the eight slots for IMEI2, IMEI3,
                // MEID, network code, PSN and the three IDs go in empty.
                string[] param = { iSN
                                 , iIMEI1
                                 ,"","","","","","","",""
                                 , oErrMessage };

                string[] paramName = { "v_i_sncode"
                                     , "v_i_imei1"
                                     , "v_i_imei2"
                                     , "v_i_imei3"
                                     , "v_i_meid"
                                     , "v_i_netcode"
                                     , "v_i_psn"
                                     , "v_i_id1"
                                     , "v_i_id2"
                                     , "v_i_id3"
                                     , "v_o_errmsg" };

                CallProcedure("CS_SETIMEIINFO", paramName, ref param);

                // Index 10 is v_o_errmsg, the last of the eleven slots.
                oErrMessage = param[10];

                if (string.IsNullOrEmpty(oErrMessage) || oErrMessage == "null")
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// 设置MPCA测试结果
        /// </summary>
        /// <returns></returns>
        [Description("设置测试结果")]
        public bool SetPcbaData(string iSN, string iResCode, string iOperator, string iResult,string iErrCode, out string oErrMessage)
        {
            if (iSN == "")
            {
                oErrMessage = "SN不能为空";
                return false;
            }
            else
            {
                oErrMessage = "";
                string macode = "";
                // The work order goes in empty so the check procedure resolves it from the serial
                // and returns it in slot 4.
                string[] param = { ""
                                 , iResCode
                                 , iSN
                                 , iOperator
                                 ,macode
                                 ,""
                                 ,oErrMessage };
                string[] paramName = { "v_i_macode"
                                     , "v_i_sourcecode"
                                     , "v_i_sncode"
                                     , "v_i_usercode"
                                     , "v_o_macode"
                                     , "v_o_msid"
                                     , "v_o_errmsg" };

                CallProcedure("CS_CHECKSTEPSNANDMACODE", paramName, ref param);

                oErrMessage = param[6];
                // The work order found by the procedure feeds the step update; it is only used
                // when there was no error.
                macode = param[4];

                if (string.IsNullOrEmpty(oErrMessage) || oErrMessage == "null")
                    return this.SetStepFinish(macode, iResCode, iSN, "", iResult, iOperator, iErrCode, out oErrMessage);
                else
                    return false;
            }
        }

        /// <summary>
        /// 序列号归属工单
        /// </summary>
        /// <returns></returns>
        [Description("序列号归属工单")]
        public bool GoMo(string iMO, string iSN, string iResCode, out string oErrMessage)
        {
            if (iSN == "")
            {
                oErrMessage = "SN不能为空";
                return false;
            }
            else
            {
                oErrMessage = "";

                // Same check procedure as CheckRoutePassed, but with the given work order filled
                // in as v_i_macode.
                string[] param = { iMO
                                 , iResCode
                                 , iSN
                                 ,""
                                 ,""
                                 ,""
                                ,oErrMessage};
                string[] paramName = { "v_i_macode"
                                     , "v_i_sourcecode"
                                     , "v_i_sncode"
                                     , "v_i_usercode"
                                     , "v_o_macode"
                                     , "v_o_msid"
                                     , "v_o_errmsg" };

                CallProcedure("CS_CHECKSTEPSNANDMACODE", paramName, ref param);

                oErrMessage = param[6];

                // The procedure's error text alone decides whether the serial was accepted for the
                // work order.
                if (string.IsNullOrEmpty(oErrMessage) || oErrMessage == "null")
                    return true;
                else
                    return false;
            }
        }

        #endregion

        #region 公用方法
        /// <summary>
        /// Fills the three ref values from the resource's row; when no resource matches they keep
        /// whatever the caller passed in.
        /// </summary>
        private void GetStepCodeAndNameAndLineBySource(string Source, ref string StepCode, ref string StepName, ref string LineCode)
        {

            DataTable dt1 = getFieldsDataByCondition("source", new string[] { "sc_stepcode", "sc_stepname", "sc_linecode" }, "sc_code='" + EscapeSqlValue(Source) + "'");
            if (dt1.Rows.Count > 0)
            {
                StepCode = dt1.Rows[0]["sc_stepcode"].ToString();
                StepName = dt1.Rows[0]["sc_stepname"].ToString();
                LineCode = dt1.Rows[0]["sc_linecode"].ToString();
            }
        }


        private void GetStepCodeAndNameBySource(string Source, ref string StepCode, ref string StepName)
        {
            // Same lookup as GetStepCodeAndNameAndLineBySource, but the line code it reads is not
            // returned.
            DataTable dt1 = getFieldsDataByCondition("source", new string[] { "sc_stepcode", "sc_stepname", "sc_linecode" }, "sc_code='" + EscapeSqlValue(Source) + "'");
            if (dt1.Rows.Count > 0)
            {
                StepCode = dt1.Rows[0]["sc_stepcode"].ToString();
                StepName = dt1.Rows[0]["sc_stepname"].ToString();
            }
        }


        private string GetStepCodeBySource(string Source)
        {
            // Returns an empty string when no resource row matches.
            return this.getFieldDataByCondition("source", "sc_stepcode", "sc_code='" + EscapeSqlValue(Source) + "'").ToString();
        }

        private static string EscapeSqlValue(string value)
        {
            // Doubles each single quote so the value stays inside its quoted literal, e.g. O'Neil
            // becomes O''Neil; a null stays null, and concatenating it gives ''.
            return value == null ? null : value.Replace("'", "''");
        }


        private object getFieldDataByCondition(string TableName, string Field, string Condition)
        {
            DataTable dt = new DataTable();
            // TableName, Field and Condition are put into the text unchanged, so callers must
            // escape values inside Condition themselves.
            string cmdStr = "select " + Field + " from " + TableName + " where " + Condition;

            command = new OracleCommand(cmdStr, connection);
            // Opens the shared connection if it is closed before the adapter uses it.
            this.Reconnect(command);

            OracleDataAdapter da = new OracleDataAdapter();
            da.SelectCommand = command;
            try
            {
                da.Fill(dt);
            }
            catch (Exception e)
            {
                // A failed fill is retried once on a new connection, which also replaces the
                // shared connection field; a second failure propagates.
                connection = new OracleConnection(ConnectionStrings);
                connection.Open();
                command = new OracleCommand(cmdStr, connection);
                da = new OracleDataAdapter();
                da.SelectCommand = command;
                da.Fill(dt);
            }
            da.Dispose();
            command.Dispose();

            // Returns the first column of the first row, possibly DBNull, or "" when there are no
            // rows; callers rely on ToString giving "" in both empty cases.
            if (dt.Rows.Count > 0)
            {
                return dt.Rows[0][0];
            }
            else
            {
                return "";
            }
        }

        private DataTable getFieldsDataByCondition(string TableName, string[] Fields, string Condition)
        {
            DataTable dt = new DataTable();
            string cmdStr = "select ";
            cmdStr += this.AddField(Fields);

            // Appends rownum=1 so at most one row comes back; for fields {"a","b"} the text is
            // "select  a,b from T where C and rownum=1".
            cmdStr += " from " + TableName + " where " + Condition + " and rownum=1";
            command = new OracleCommand(cmdStr, connection);
            this.Reconnect(command);
            OracleDataAdapter da = new OracleDataAdapter(command);
            try
            {
                da.Fill(dt);
            }
            catch (Exception e)
            {
                connection = new OracleConnection(ConnectionStrings);
                connection.Open();
                command = new OracleCommand(cmdStr, connection);
                da = new OracleDataAdapter();
                da.SelectCommand = command;
                da.Fill(dt);
            }
            da.Dispose();
            command.Dispose();


            return dt;
        }

        private DataTable getFieldsDatasByCondition(string TableName, string[] Fields, string Condition)
        {
            DataTable dt = new DataTable();
            string cmdStr = "select ";
            cmdStr += AddField(Fields);

            // Unlike getFieldsDataByCondition, no row limit is added, so every matching row is
            // returned.
            cmdStr += " from " + TableName + " where " + Condition;
            command = new OracleCommand(cmdStr, connection);
            Reconnect(command);
            OracleDataAdapter da = new OracleDataAdapter(command);
            try
            {
                da.Fill(dt);
            }
            catch (Exception e)
            {
                connection = new OracleConnection(ConnectionStrings);
                connection.Open();
                command = new OracleCommand(cmdStr, connection);
                da = new OracleDataAdapter();
                da.SelectCommand = command;
                da.Fill(dt);
            }
            da.Dispose();
            command.Dispose();

            return dt;
        }

        private DataTable getFieldsDatas(string TableName, string Fields)
        {
            DataTable dt = new DataTable();
            string cmdStr = "select ";
            // Fields is a ready-made column list inserted as is, and the whole table is read with
            // no condition.
            cmdStr += Fields;

            cmdStr += " from " + TableName;
            command = new OracleCommand(cmdStr, connection);
            Reconnect(command);
            OracleDataAdapter da = new OracleDataAdapter(command);
            da.SelectCommand = command;
            try
            {
                da.Fill(dt);
            }
            catch (Exception e)
            {
                connection = new OracleConnection(ConnectionStrings);
                connection.Open();
                command = new OracleCommand(cmdStr, connection);
                da = new OracleDataAdapter();
                da.SelectCommand = command;
                da.Fill(dt);
            }
            da.Dispose();
            command.Dispose();
            return dt;
        }


        private bool CheckExist(string TableName, string Condition)
        {
            // count(1) always yields one row, so the parse below always has a value to read.
            string cmdStr = "select count(1) from " + TableName + " where " + Condition;
            command = new OracleCommand(cmdStr, connection);
            this.Reconnect(command);
            OracleDataAdapter da = new OracleDataAdapter(command);
            DataTable dt = new DataTable();

            // This helper has no retry; a failed fill throws to the caller.
            da.Fill(dt);
            da.Dispose();
            command.Dispose();

            if (int.Parse(dt.Rows[0][0].ToString()) > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private object ExecuteSql(string SQL, string Type, params object[] values)
        {
            object result = null;
            command = new OracleCommand(SQL, connection);
            this.Reconnect(command);
            #region 设置参数
            // Bind values are used only when given; callers that pass none run the text unchanged
            // even if it contains colons.
            if (values.Length != 0)
            {
                // Each colon starts a bind name that runs until a space, comma or closing bracket;
                // for ":UserName and em_password =:PassWord" the names are UserName and PassWord.
                string[] param = SQL.Split(':');
                StringBuilder[] name = new StringBuilder[param.Length - 1];
                for (int i = 0; i < param.Length - 1; i++)
                {
                    char[] arr = param[i + 1].ToCharArray();
                    name[i] = new StringBuilder();
                    for (int j = 0; j < arr.Length; j++)
                    {
                        if (arr[j] != ' ' && arr[j] != ',' && arr[j] != ')')
                        {
                            name[i].Append(arr[j]);
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                // values[i] is paired with the i-th name found, so values must have at least as
                // many entries as there are colons in the text.
                for (int i = 0; i < name.Length; i++)
                {
                    command.Parameters.Add(new OracleParameter(name[i].ToString(), values[i]));
                }
            }
            #endregion
            // Type is matched case-insensitively; any other value runs nothing and returns null.
            switch (Type.ToUpper())
            {
                case "SELECT":
                    OracleDataAdapter da = new OracleDataAdapter(command);
                    // For SELECT the result is a DataTable; for DELETE, UPDATE and INSERT it is
                    // the affected row count from ExecuteNonQuery.
                    result = new DataTable();
                    try
                    {
                        da.Fill((DataTable)result);
                    }
                    catch (Exception e)
                    {

                        // The select retry rebuilds the adapter on a fresh connection and also
                        // replaces the shared connection field.
                        connection = new OracleConnection(ConnectionStrings);
                        connection.Open();
                        command = new OracleCommand(SQL, connection);
                        da = new OracleDataAdapter();
                        da.SelectCommand = command;
                        da.Fill((DataTable)result);
                    }


                    break;
                case "DELETE":
                    try
                    {
                        result = command.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        // The write retries open a new connection for this command only; the
                        // shared connection field keeps its old value.
                        command.Connection = new OracleConnection(ConnectionStrings);
                        command.Connection.Open();
                        result = command.ExecuteNonQuery();
                    }
                    break;
                case "UPDATE":
                    try
                    {
                        result = command.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        command.Connection = new OracleConnection(ConnectionStrings);
                        command.Connection.Open();
                        result = command.ExecuteNonQuery();
                    }
                    break;
                case "INSERT":
                    try
                    {
                        result = command.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        command.Connection = new OracleConnection(ConnectionStrings);
                        command.Connection.Open();
                        result = command.ExecuteNonQuery();
                    }
                    break;
            }
            command.Dispose();
            return result;
        }

        private void ExecuteSQLTran(params string[] SQL)
        {
            // Uses its own new connection rather than the shared one, so these statements are
            // isolated from other work on this instance.
            command = new OracleCommand();
            command.Connection = new OracleConnection(ConnectionStrings);
            command.Connection.Open();
            Reconnect(command);
            // ReadCommitted transaction over every statement; the commit happens only after all of
            // them ran.
            OracleTransaction tran = command.Connection.BeginTransaction(IsolationLevel.ReadCommitted);
            command.Transaction = tran;
            try
            {
                foreach (String T in SQL)
                {
                    // Null or empty entries are skipped rather than sent to the database.
                    if (!string.IsNullOrEmpty(T))
                    {
                        command.CommandText = T;
                        // Each statement is written to the console before it runs.
                        Console.WriteLine(T);
                        command.ExecuteNonQuery();
                    }
                }
                tran.Commit();
            }
            catch (OracleException e)
            {
                // On an Oracle error all earlier statements in the batch are rolled back and a
                // plain Exception with the same message is thrown.
                tran.Rollback();
                throw new Exception(e.Message);
            }
            finally
            {
                // The transaction's connection is disposed whether the batch committed or failed.
                command.Connection.Dispose();
            }
            command.Dispose();
        }

        private string UpdateByCondition(string TableName, string update, string condition)
        {
            // All three parts go into the text unchanged; callers escape any values in them.
            string SQL = "update " + TableName + " set " + update + " where " + condition;
            command = new OracleCommand(SQL, connection);

            Reconnect(command);

            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                // Retries once on a fresh connection attached only to this command.
                command.Connection = new OracleConnection(ConnectionStrings);
                command.Connection.Open();
                command.ExecuteNonQuery();
            }
            command.Dispose();
            // Returns the SQL text that was run, not a row count.
            return SQL;
        }

        private void CallProcedure(string ProcedureName, string[] ParamName, ref string[] param)
        {

            // Every stored procedure call goes through here; param and ParamName must line up by
            // index.
            command = new OracleCommand(ProcedureName);
            command.Connection = connection;
            Reconnect(command);
            command.CommandText = ProcedureName;
            command.CommandType = CommandType.StoredProcedure;
            for (int i = 0; i < param.Length; i++)
            {
                // Each slot becomes an InputOutput Varchar2 of size 200, so the same array carries
                // inputs in and results out.
                command.Parameters.Add(new OracleParameter(ParamName[i], OracleDbType.Varchar2, 200, param[i], ParameterDirection.InputOutput));
            }

            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                // A failed call is retried once on a fresh connection attached only to this
                // command.
                command.Connection = new OracleConnection(ConnectionStrings);
                command.Connection.Open();
                command.ExecuteNonQuery();
            }
            // Copies each parameter's value back into param by index; callers treat the text
            // "null" the same as an empty string.
            for (int i = 0; i < command.Parameters.Count; i++)
                param[i] = command.Parameters[i].Value.ToString();
            command.Dispose();
        }


        private string AddField(string[] Fields)
        {
            // Builds a comma-separated list with a leading space: {"a","b"} gives " a,b," before
            // the last comma is cut off.
            string temstring = " ";
            foreach (string Field in Fields)
            {
                temstring += Field + ",";
            }
            // Drops the trailing comma; for an empty array the single space is removed and an
            // empty string is returned.
            return temstring.Substring(0, temstring.Length - 1);
        }

        private string[] GetField(string field)
        {
            // For each comma-separated part, keeps the text after the last "as" and trims it, so
            // "a as x, b as y" gives {"x", "y"}.
            string[] Stringlist = field.Split(',');
            for (int i = 0; i < Stringlist.Length; i++)
            {
                Stringlist[i] = Stringlist[i].Substring(Stringlist[i].LastIndexOf("as") + 2, Stringlist[i].Length - Stringlist[i].LastIndexOf("as") - 2).Trim();
            }
            return Stringlist;
        }

        private void Reconnect(OracleCommand cmd)
        {
            // Opens the command's connection only when it is Closed; connections in any other
            // state are left as they are.
            if (cmd.Connection.State == ConnectionState.Closed)
            {
                cmd.Connection.Open();
            }
        }

        #endregion

    }
}
