// MESHelper's own rules and error paths that the jobs rest on, related cases grouped.
using SydaDor.eMES.DLLService;
using Xunit;

public class RuleTests
{
    readonly MESHelper mes = new MESHelper();
    string err;
    /// <summary>
    /// Throwaway targets for out parameters, shared by all calls; their values are never checked.
    /// </summary>
    string a, b, c, d, e, f, g, h, i, j, k, l, m, n, o;

    /// <summary>
    /// A refusal has to give false together with this exact error text.
    /// </summary>
    void Refused(bool result, string message)
    {
        Assert.False(result);
        Assert.Equal(message, err);
    }

    [Fact]
    public void Every_job_refuses_an_empty_SN()
    {
        // The other arguments are dummies that match no rows, so the empty SN must be the first
        // thing refused.
        Refused(mes.CheckRoutePassed("", "R", out err), "SN不能为空");
        Refused(mes.GoMo("MO", "", "R", out err), "SN不能为空");
        Refused(mes.GetRcardMOInfo("", out a, out err), "SN不能为空");
        Refused(mes.GetAddressRangeByMO("", out a, out b, out c, out d, out e, out err), "SN不能为空");
        Refused(mes.SetAddressInfo("", "W", "B", "1", "2", "3", out err), "SN不能为空");
        Refused(mes.GetMEIOrNetCodeRange("", "", "", out a, out b, out c, out d, out e, out f, out g, out h, out i, out j, out err), "SN不能为空");
        Refused(mes.SetIMEIInfo("", "861", out err), "SN不能为空");
        Refused(mes.GetMobileAllInfo("", out a, out b, out c, out d, out e, out f, out g, out h, out i, out j, out k, out l, out m, out n, out o, out err), "SN不能为空");
        Refused(mes.SetTestDetail("", "PASS", "R", new[] { "1" }, out err), "SN不能为空");
        Refused(mes.SetStepFinish("MO", "R", "", "", "OK", "U", "", out err), "SN不能为空");
        Refused(mes.SetPcbaData("", "R", "U", "OK", "", out err), "SN不能为空");
        // SetMobileData checks both of its numbers, each with its own message, whichever one is
        // empty.
        Refused(mes.SetMobileData("TSN", "", "R", "U", "OK", "", "", out err), "SN不能为空");
        Refused(mes.SetMobileData("", "SN", "R", "U", "OK", "", "", out err), "TSN不能为空");
    }

    [Fact]
    public void CheckUserAndResourcePassed_refuses_missing_or_wrong_login_and_a_source_out_of_reach()
    {
        Line line = new Line();
        // An empty user, source or password each gives the same message.
        Refused(mes.CheckUserAndResourcePassed("", line.SourceA, "pw", out err), "用户名,密码,岗位资源必须填写");
        Refused(mes.CheckUserAndResourcePassed(line.Worker, "", "pw", out err), "用户名,密码,岗位资源必须填写");
        Refused(mes.CheckUserAndResourcePassed(line.Worker, line.SourceA, "", out err), "用户名,密码,岗位资源必须填写");
        Refused(mes.CheckUserAndResourcePassed(line.Worker, line.SourceA, "bad", out err), "用户名或者密码不正确!");
        // The worker's group holds only SourceA, so SourceB is out of reach even though it is
        // audited.
        Refused(mes.CheckUserAndResourcePassed(line.Worker, line.SourceB, "pw", out err), "用户不处于当前资源所属分组!");
        // The admin passes at SourceB in the job tests, so this refusal comes from the unknown
        // source alone.
        Refused(mes.CheckUserAndResourcePassed(line.Admin, "NO" + line.Tag, "pw", out err), "岗位资源编号错误或者未审核！");
    }

    [Fact]
    public void An_unknown_SN_has_no_MO_and_no_info()
    {
        // The Line serves only for a fresh tag; no row ever carries this SN.
        string sn = "NO" + new Line().Tag;
        Refused(mes.GetRcardMOInfo(sn, out a, out err), "序列号:" + sn + " 未归属工单");
        // The same unknown SN gives a different message from each of the two lookups.
        Refused(mes.GetMobileAllInfo(sn, out a, out b, out c, out d, out e, out f, out g, out h, out i, out j, out k, out l, out m, out n, out o, out err), "序列号" + sn + "不存在");
    }

    [Fact]
    public void An_SN_at_the_wrong_station_is_refused_with_the_route_error_and_not_moved()
    {
        Line line = new Line();
        string sn = line.NewSn("SN");
        Assert.False(mes.CheckRoutePassed(sn, line.SourceB, out err));
        // The route error names step A, the step where the SN is waiting, and no process row is
        // written.
        Assert.Contains(line.StepA, err);
        Assert.False(mes.SetPcbaData(sn, line.SourceB, line.Worker, "OK", "", out err));
        Assert.Contains(line.StepA, err);
        Assert.Equal("0", Line.Values($"select count(1) from makeprocess where mp_sncode='{sn}'"));
    }

    [Fact]
    public void SetPcbaData_refuses_NG_without_a_bad_code_and_a_result_other_than_OK_or_NG()
    {
        Line line = new Line();
        string sn = line.NewSn("SN");
        // Neither refusal may change the SN's status or write a bad or process row, as the count
        // below checks.
        Refused(mes.SetPcbaData(sn, line.SourceA, line.Worker, "NG", "", out err), "测试结果为NG时必须传递不良代码");
        Refused(mes.SetPcbaData(sn, line.SourceA, line.Worker, "PASS", "", out err), "测试结果必须为NG或者OK");
        Assert.Equal("0 0 0", Line.Values("select ms_status||' '||(select count(1) from makebad where mb_sncode=ms_sncode)"
            + $"||' '||(select count(1) from makeprocess where mp_sncode=ms_sncode) from makeserial where ms_sncode='{sn}'"));
    }
}
