// One test a job of MESHelper, against the database stand-in; each checks the call's answer and the rows it left.
using SydaDor.eMES.DLLService;
using Xunit;

public class JobTests
{
    /// <summary>
    /// xUnit builds a new JobTests for each test, so every test gets a Line of its own, whose
    /// constructor inserts a fresh product, MO, stations and users under a new tag.
    /// </summary>
    readonly Line line = new Line();
    readonly MESHelper mes = new MESHelper();
    /// <summary>
    /// err is passed as the assertion message, so a failing call prints MESHelper's own error text.
    /// </summary>
    string err;

    [Fact]
    public void CheckUserAndResourcePassed_lets_in_an_admin_and_a_worker_whose_group_holds_the_source()
    {
        Assert.True(mes.CheckUserAndResourcePassed(line.Admin, line.SourceB, "pw", out err), err);
        Assert.True(mes.CheckUserAndResourcePassed(line.Worker, line.SourceA, "pw", out err), err);
    }

    [Fact]
    public void CheckRoutePassed_passes_an_SN_due_at_the_station_step()
    {
        // NewSn leaves the SN waiting for step A, and SourceA is the station at step A, so the
        // route check has to pass.
        Assert.True(mes.CheckRoutePassed(line.NewSn("SN"), line.SourceA, out err), err);
    }

    [Fact]
    public void GoMo_binds_a_new_SN_to_the_MO()
    {
        // The SN is not made with NewSn: GoMo itself must create the makeserial row, bound to the
        // MO and waiting for the craft's first step.
        string sn = "SN" + line.Tag;
        Assert.True(mes.GoMo(line.Mo, sn, line.SourceA, out err), err);
        Assert.Equal(line.Mo + "/" + line.StepA, Line.Values($"select ms_makecode||'/'||ms_nextstepcode from makeserial where ms_sncode='{sn}'"));
    }

    [Fact]
    public void GetRcardMOInfo_finds_the_MO_of_an_SN_and_of_its_final_SN()
    {
        string sn = line.NewSn("TSN");
        // SN{Tag} gets no makeserial row of its own, so the second lookup can reach the MO only
        // through this relation to the TSN.
        Line.Exec($"insert into makesnrelation(sn,beforesn) values('SN{line.Tag}','{sn}')");
        string mo;
        Assert.True(mes.GetRcardMOInfo(sn, out mo, out err), err);
        Assert.Equal(line.Mo, mo);
        Assert.True(mes.GetRcardMOInfo("SN" + line.Tag, out mo, out err), err);
        Assert.Equal(line.Mo, mo);
    }

    [Fact]
    public void GetAddressRangeByMO_hands_out_a_set_that_GetMobileAllInfo_reads_back()
    {
        string sn = line.NewSn("SN");
        // The MO gets exactly one address set and no SN, so the call can only hand out these
        // values, and afterwards mad_sncode must name the SN.
        Line.Exec($"insert into makeaddress values({line.Id},'{line.Mo}','MAC1','BT1','C1','C2','C3',null)");
        string wifi, bt, code1, code2, code3, imei1, imei2, meid, netcode, psn, id1, id2, id3, id4, id5;
        Assert.True(mes.GetAddressRangeByMO(sn, out wifi, out bt, out code1, out code2, out code3, out err), err);
        Assert.Equal("MAC1 BT1 C1 C2 C3", string.Join(" ", wifi, bt, code1, code2, code3));
        Assert.Equal(sn, Line.Values($"select mad_sncode from makeaddress where mad_makecode='{line.Mo}'"));

        // The same SN now reads back the address set bound to it, along with the IMEI outputs,
        // which are not checked here.
        Assert.True(mes.GetMobileAllInfo(sn, out wifi, out bt, out code1, out code2, out code3, out imei1, out imei2,
            out meid, out netcode, out psn, out id1, out id2, out id3, out id4, out id5, out err), err);
        Assert.Equal("MAC1 BT1 C1 C2 C3", string.Join(" ", wifi, bt, code1, code2, code3));
    }

    [Fact]
    public void SetAddressInfo_and_SetIMEIInfo_write_the_SN()
    {
        string sn = line.NewSn("SN");
        // Both setters write onto the SN's own makeserial row, read back below as one space-joined
        // string.
        Assert.True(mes.SetAddressInfo(sn, "W1", "B1", "C1", "C2", "C3", out err), err);
        Assert.True(mes.SetIMEIInfo(sn, "861", out err), err);
        Assert.Equal("W1 B1 C1 C2 C3 861", Line.Values("select ms_mac||' '||ms_bt||' '||ms_othcode1||' '||ms_othcode2||' '||ms_othcode3||' '||ms_imei1"
            + $" from makeserial where ms_sncode='{sn}'"));
    }

    [Fact]
    public void GetMEIOrNetCodeRange_hands_out_an_IMEI_set_of_the_MO()
    {
        string sn = line.NewSn("SN");
        // One IMEI set of the MO; the call must return it and copy its first IMEI onto the SN's
        // row.
        Line.Exec($"insert into makeimei values({line.Id},'{line.Mo}','I1','I2','I3','ME','NET','PSN','D1','D2','D3',null)");
        string imei1, imei2, meid, netcode, psn, id1, id2, id3, id4, id5;
        Assert.True(mes.GetMEIOrNetCodeRange(sn, "", "", out imei1, out imei2, out meid, out netcode, out psn,
            out id1, out id2, out id3, out id4, out id5, out err), err);
        Assert.Equal("I1 I2 ME NET PSN D1 D2 D3", string.Join(" ", imei1, imei2, meid, netcode, psn, id1, id2, id3));
        Assert.Equal("I1", Line.Values($"select ms_imei1 from makeserial where ms_sncode='{sn}'"));
    }

    [Fact]
    public void SetTestDetail_stores_one_row_per_item()
    {
        string sn = line.NewSn("SN");
        // The items are named by their index, so ITEM0 and ITEM1 sort in input order, and a value
        // holding a colon is stored as given.
        Assert.True(mes.SetTestDetail(sn, "PASS", line.SourceA, new[] { "3.3V", "ok:1" }, out err));
        Assert.Equal($"ITEM0 3.3V {line.Mo},ITEM1 ok:1 {line.Mo}", Line.Values("select std_class||' '||std_actualvalue||' '||std_makecode"
            + $" from steptestdetail where std_sn='{sn}' and std_testresult='PASS' order by std_class"));

        // An SN of no MO is refused with the MO error and must leave no test rows behind.
        Assert.False(mes.SetTestDetail("NO" + line.Tag, "PASS", line.SourceA, new[] { "3.3V" }, out err));
        Assert.Equal($"序列号:NO{line.Tag} 未归属工单", err);
        Assert.Equal("0", Line.Values($"select count(1) from steptestdetail where std_sn='NO{line.Tag}'"));
    }

    [Fact]
    public void SetPcbaData_OK_moves_the_SN_to_the_next_step()
    {
        string sn = line.NewSn("SN");
        Assert.True(mes.SetPcbaData(sn, line.SourceA, line.Worker, "OK", "", out err), err);
        // After OK the SN has done step A, waits for step B and has status 1; one OK process row
        // names the station.
        Assert.Equal($"{line.StepA} {line.StepB} 1", Line.Values($"select ms_stepcode||' '||ms_nextstepcode||' '||ms_status from makeserial where ms_sncode='{sn}'"));
        Assert.Equal("1", Line.Values($"select count(1) from makeprocess where mp_sncode='{sn}' and mp_result='OK' and mp_sourcecode='{line.SourceA}'"));
    }

    [Fact]
    public void SetPcbaData_NG_records_the_bad_codes_and_SetStepFinish_OK_repairs_it()
    {
        string sn = line.NewSn("SN");
        Assert.True(mes.SetPcbaData(sn, line.SourceA, line.Worker, "NG", "E1,E2", out err), err);
        // Each comma-separated bad code becomes its own makebad row with status 0, while the SN
        // stays waiting at step A with status 3.
        Assert.Equal("E1 0,E2 0", Line.Values($"select mb_badcode||' '||mb_status from makebad where mb_sncode='{sn}' order by mb_badcode"));
        Assert.Equal($"{line.StepA} 3", Line.Values($"select ms_nextstepcode||' '||ms_status from makeserial where ms_sncode='{sn}'"));

        // Finishing OK at the same station sends the SN on to step B and marks both bad rows -1.
        Assert.True(mes.SetStepFinish(line.Mo, line.SourceA, sn, "", "OK", line.Worker, "", out err), err);
        Assert.Equal($"{line.StepB} 1", Line.Values($"select ms_nextstepcode||' '||ms_status from makeserial where ms_sncode='{sn}'"));
        Assert.Equal("2", Line.Values($"select count(1) from makebad where mb_sncode='{sn}' and mb_status=-1"));

        // an NG call gives its transaction's connection back: the next one opens no new session
        string countSessions = "select count(1) from information_schema.processlist where user='mes'";
        string sessions = Line.Values(countSessions);
        // A fresh SN is used, since the first one has already moved on from step A.
        Assert.True(mes.SetPcbaData(line.NewSn("SN2"), line.SourceA, line.Worker, "NG", "E1", out err), err);
        Assert.Equal(sessions, Line.Values(countSessions));
    }

    [Fact]
    public void SetMobileData_gives_the_TSN_its_SN_and_records_the_result()
    {
        string tsn = line.NewSn("TSN");
        // The TSN stays the row that moves to step B, and the relation stores it as the beforesn
        // of the new SN.
        Assert.True(mes.SetMobileData(tsn, "SN" + line.Tag, line.SourceA, line.Worker, "OK", "", "", out err), err);
        Assert.Equal(tsn, Line.Values($"select beforesn from makesnrelation where sn='SN{line.Tag}'"));
        Assert.Equal(line.StepB, Line.Values($"select ms_nextstepcode from makeserial where ms_sncode='{tsn}'"));
    }
}
