// The rows a test makes for itself with plain SQL, under codes of its own: a product whose craft runs
// step A then step B, an MO of it, an audited station at each step, an admin, and a worker whose group holds station A.
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using Oracle.ManagedDataAccess.Client;

// One test at a time, so that a test can count the database sessions open
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

class Line
{
    /// <summary>
    /// The random base, times 1000, keeps ids from separate runs on one database apart. For
    /// example, 4711 gives ids from 4711001. Lines and SNs share this counter.
    /// </summary>
    static int nextId = new Random().Next(1, 1000000) * 1000;

    public readonly int Id = Interlocked.Increment(ref nextId);
    /// <summary>
    /// Twelve hex digits of a new Guid make every code unique, so tests share tables without
    /// clashing.
    /// </summary>
    public readonly string Tag = Guid.NewGuid().ToString("N").Substring(0, 12);
    public string Mo { get { return "MO" + Tag; } }
    public string StepA { get { return "A" + Tag; } }
    public string StepB { get { return "B" + Tag; } }
    public string SourceA { get { return "RA" + Tag; } }
    public string SourceB { get { return "RB" + Tag; } }
    public string Admin { get { return "EA" + Tag; } }
    public string Worker { get { return "EW" + Tag; } }

    /// <summary>
    /// Step B has no next step, which makes it the last. Only the worker belongs to a group, and
    /// that group holds station A alone, so station B is out of the worker's reach.
    /// </summary>
    public Line()
    {
        Exec($"insert into craft(cr_id,cr_code,cr_prodcode) values({Id},'CR{Tag}','P{Tag}')",
            $"insert into craftdetail(cd_crid,cd_stepcode,cd_nextstepcode) values({Id},'{StepA}','{StepB}')",
            $"insert into craftdetail(cd_crid,cd_stepcode,cd_nextstepcode) values({Id},'{StepB}',null)",
            $"insert into make(ma_id,ma_code,ma_prodcode,ma_craftcode) values({Id},'{Mo}','P{Tag}','CR{Tag}')",
            $"insert into step(st_code,st_badgroupcode) values('{StepA}','BG{Tag}')",
            $"insert into source(sc_code,sc_statuscode,sc_stepcode) values('{SourceA}','AUDITED','{StepA}')",
            $"insert into source(sc_code,sc_statuscode,sc_stepcode) values('{SourceB}','AUDITED','{StepB}')",
            $"insert into employee(em_code,em_name,em_password,em_type) values('{Admin}','管理员','pw','admin')",
            $"insert into employee(em_code,em_name,em_password,em_type) values('{Worker}','作业员','pw','worker')",
            $"insert into cs$empgroup(eg_emcode,eg_groupcode) values('{Worker}','G{Tag}')",
            $"insert into cs$userresource(ur_groupcode,ur_resourcecode) values('G{Tag}','{SourceA}')");
    }

    // An SN of the MO waiting for step A
    public string NewSn(string name)
    {
        string sn = name + Tag;
        // Status 0, with step A next, is the state the jobs expect of a fresh SN.
        Exec($"insert into makeserial(ms_id,ms_code,ms_sncode,ms_makecode,ms_prodcode,ms_craftcode,ms_nextstepcode,ms_status) "
            + $"values({Interlocked.Increment(ref nextId)},'{sn}','{sn}','{Mo}','P{Tag}','CR{Tag}','{StepA}',0)");
        return sn;
    }

    public static void Exec(params string[] sqls)
    {
        // Each call opens and disposes its own connection with no transaction.
        using (OracleConnection connection = Connect())
        {
            foreach (string sql in sqls)
                new OracleCommand(sql, connection).ExecuteNonQuery();
        }
    }

    public static DataTable Query(string sql)
    {
        using (OracleConnection connection = Connect())
        {
            DataTable table = new DataTable();
            new OracleDataAdapter(new OracleCommand(sql, connection)).Fill(table);
            return table;
        }
    }

    // The first column of the rows, joined by ','
    public static string Values(string sql)
    {
        List<string> values = new List<string>();
        // A null column gives "" through DBNull.ToString, and no rows give "".
        foreach (DataRow row in Query(sql).Rows)
            values.Add(row[0].ToString());
        return string.Join(",", values);
    }

    static OracleConnection Connect()
    {
        string setting = Environment.GetEnvironmentVariable("MES_CONNECTION");
        if (setting == null)
            throw new InvalidOperationException("MES_CONNECTION is not set: start the database with stubs/start-db.sh");
        OracleConnection connection = new OracleConnection(setting);
        connection.Open();
        return connection;
    }
}
