/*
 * Runs the two built programs, GS-m9 and MS-SSS, as child processes in a fresh temporary directory
 * seeded with small.txt and known.txt, then checks their exit code, console output and the Run
 * Summary.txt and Logfile-m9.log files they leave. Run holds the shared steps: NewDir makes the
 * directory, Program launches a program and captures its stdout, BestObj and CheckOutsourced parse
 * reported figures, and CheckRefused checks that a bad argument list fails before either file is
 * written. Every test starts from its own NewDir, so runs do not see each other's files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

// Runs each program as its users do: the built program as a process, in a fresh working directory
// that holds the test instances.
static class Run {
    public static string NewDir() {
        string dir = Directory.CreateTempSubdirectory("attack-").FullName;
        foreach (string name in new[] { "small.txt", "known.txt" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(dir, name));
        return dir;
    }

    public static (int Code, string Output) Program(string program, string dir, params string[] args) {
        // The host comes from DOTNET_HOST_PATH when set, else dotnet is found on the PATH; the
        // program's .dll is the first argument, and ArgumentList passes each arg without manual
        // quoting.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") {
            WorkingDirectory = dir, RedirectStandardOutput = true
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using Process process = System.Diagnostics.Process.Start(start);
        // Stdout is drained before WaitForExit so a full pipe buffer cannot leave the child
        // blocked while the test waits on it.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    public static double BestObj(string text) {
        // Accepts both "Best Obj Val : " and "Best Obj Val = " and strips thousands separators, so
        // "Best Obj Val = 1,040 TL." yields 1040; without a match the group is empty and
        // double.Parse throws, failing the test.
        return double.Parse(Regex.Match(text, @"Best Obj Val\s+[:=] ([\d,]+) TL\.").Groups[1].Value.Replace(",", ""));
    }

    // The outsourced count must match the cost of outsourcing: every customer of small.txt has a
    // demand of 10 at an outsourcing cost of 40.
    public static int CheckOutsourced(string summary, string log) {
        int count = int.Parse(Regex.Match(summary, @"No\. outsourced customers\s+= (\d+)").Groups[1].Value);
        double cost = double.Parse(Regex.Match(summary, @"Cost of outsourcing\s+= ([\d,]+)").Groups[1].Value.Replace(",", ""));
        // For example, 3 outsourced customers must cost 3 * 10 * 40 = 1200.
        Assert.Equal(count * 10 * 40, cost);
        // The trailing space stops a count of 1 from matching "#Outsrc= 12".
        Assert.Contains("#Outsrc= " + count + " ", log);
        return count;
    }

    // Main's -1 reaches the shell as 255.
    public static void CheckRefused(string program, string[] args, string message) {
        string dir = NewDir();
        var run = Program(program, dir, args);
        // Casting to sbyte keeps the low byte, so both 255 and a raw -1 compare equal to -1.
        Assert.Equal(-1, unchecked((sbyte)run.Code));
        Assert.Contains(message, run.Output);
        // Neither output file may exist, so the arguments must be refused before any file is
        // written.
        Assert.False(File.Exists(Path.Combine(dir, "Run Summary.txt")));
        Assert.False(File.Exists(Path.Combine(dir, "Logfile-m9.log")));
    }
}

public class GSm9Tests {
    [Fact]
    public void GridSearchReportsBestPlanAndAppendsFiles() {
        string dir = Run.NewDir();
        // The pre-existing line proves the program appends to the log rather than overwriting it.
        File.WriteAllText(Path.Combine(dir, "Logfile-m9.log"), "earlier run\n");
        var run = Run.Program("GS-m9", dir, "small.txt", "0.5", "0.25", "0.125");
        Assert.Equal(0, run.Code);
        double best = Run.BestObj(run.Output);
        Assert.True(best > 0);

        string summary = File.ReadAllText(Path.Combine(dir, "Run Summary.txt"));
        Assert.Equal(best, Run.BestObj(summary));
        double budgetUsed = 0;
        // Cut costs for facilities S[1] to S[9], used to total the budget the reported plan
        // spends.
        double[] cutCost = { 8, 12, 10, 16, 20, 12, 8, 10, 14 };
        for (int j = 1; j <= 9; j++) {
            double s = double.Parse(Regex.Match(summary, @" S\[" + j + @"\] =\t(\S+)").Groups[1].Value);
            Assert.InRange(s, 0, 1);
            budgetUsed += s * cutCost[j - 1];
        }
        // Accepted spend runs from 6 (10 minus 0.5 times 8) up to the full budget of 10.
        Assert.InRange(budgetUsed, 10 - 0.5 * 8, 10);
        string[] log = File.ReadAllLines(Path.Combine(dir, "Logfile-m9.log"));
        // Exactly one line is added by this run.
        Assert.Equal(2, log.Length);
        Assert.Equal("earlier run", log[0]);
        Assert.StartsWith("small 9 6 Budget= 10 ", log[1]);
        // The best value is rendered with default double formatting, so 1200 must appear as
        // "AttObj= 1200 ".
        Assert.Contains("AttObj= " + best + " ", log[1]);
        Assert.InRange(Run.CheckOutsourced(summary, log[1]), 1, 5);
    }

    /// <summary>
    /// Cases: only three arguments, an input file absent from the directory, and lambdas that are
    /// not strictly decreasing.
    /// </summary>
    [Theory]
    [InlineData(new[] { "small.txt", "0.5", "0.25" }, "Please enter the correct arguments")]
    [InlineData(new[] { "missing.txt", "0.5", "0.25", "0.125" }, "Input file \"missing.txt\" not found.")]
    [InlineData(new[] { "small.txt", "0.125", "0.25", "0.5" }, "1 >= lambda_1 > lambda_2 > lambda_3 > 0")]
    public void BadArgumentsAreRefused(string[] args, string message) {
        Run.CheckRefused("GS-m9", args, message);
    }
}

public class MSSSSTests {
    [Fact]
    public void SimplexSearchReportsEachRestartAndAppendsFiles() {
        string dir = Run.NewDir();
        File.WriteAllText(Path.Combine(dir, "Logfile-m9.log"), "earlier run\n");
        // The fifth argument, 2, shows up as K= 2 in the log and yields the two Run No. lines
        // checked below.
        var run = Run.Program("MS-SSS", dir, "small.txt", "50", "50", "50", "2", "50", "0.1", "1");
        Assert.Equal(0, run.Code);
        double best = Run.BestObj(run.Output);
        Assert.True(best > 0);
        Assert.Matches(@"OFV_Incumbent of Run No\.1= [\d,]+ TL\.", run.Output);
        Assert.Matches(@"OFV_Incumbent of Run No\.2= [\d,]+ TL\.", run.Output);
        // The percentage may be negative, hence the optional minus sign.
        Assert.Matches(@"S\[9\] = -?[\d.]+%", run.Output);

        string summary = File.ReadAllText(Path.Combine(dir, "Run Summary.txt"));
        Assert.Equal(best, Run.BestObj(summary));
        Assert.Matches(@"S\[9\] = -?[\d.]+%", summary);
        string[] log = File.ReadAllLines(Path.Combine(dir, "Logfile-m9.log"));
        Assert.Equal(2, log.Length);
        Assert.StartsWith("small 9 6 Budget= 10 Max-1= 50 Max-2= 50 Max-3= 50 K= 2 ", log[1]);
        Assert.Contains("AttObj= " + best + " ", log[1]);
        Run.CheckOutsourced(summary, log[1]);
    }

    /// <summary>
    /// Each value sits just outside its allowed range: 49 and 201 around 50 to 200, 16 above 15, a
    /// seed of 49 below 50, and a seven-argument list.
    /// </summary>
    [Theory]
    [InlineData(new[] { "small.txt", "50", "50", "50", "1", "50", "0.1" }, "Please enter the correct arguments")]
    [InlineData(new[] { "missing.txt", "50", "50", "50", "1", "50", "0.1", "1" }, "Input file \"missing.txt\" not found.")]
    [InlineData(new[] { "small.txt", "49", "50", "50", "1", "50", "0.1", "1" }, "MaxIterNo_phase1 must be between 50 and 200")]
    [InlineData(new[] { "small.txt", "50", "201", "50", "1", "50", "0.1", "1" }, "MaxIterNo_phase2 must be between 50 and 200")]
    [InlineData(new[] { "small.txt", "50", "50", "201", "1", "50", "0.1", "1" }, "MaxIterNo_phase3 must be between 50 and 200")]
    [InlineData(new[] { "small.txt", "50", "50", "50", "16", "50", "0.1", "1" }, "AT LEAST ONCE and AT MOST 15 times")]
    [InlineData(new[] { "small.txt", "50", "50", "50", "1", "49", "0.1", "1" }, "(SEED) must be AT LEAST 50")]
    public void BadArgumentsAreRefused(string[] args, string message) {
        Run.CheckRefused("MS-SSS", args, message);
    }
}

// known.txt: only facility 1 lies close enough to serve its 4 customers (demand 26) more cheaply
// than outsourcing at 40, and the budget of 10 pays exactly for cutting it fully, so no plan can
// cost the operator more than 26 * 40.
public class KnownAnswerTests {
    /// <summary>
    /// Both programs must reach the same known optimum on known.txt, 26 * 40 = 1040.
    /// </summary>
    [Theory]
    [InlineData("GS-m9", new[] { "known.txt", "0.5", "0.25", "0.125" })]
    [InlineData("MS-SSS", new[] { "known.txt", "50", "50", "50", "1", "50", "0.1", "1" })]
    public void BestAttackOutsourcesAllDemand(string program, string[] args) {
        string dir = Run.NewDir();
        var run = Run.Program(program, dir, args);
        Assert.Equal(0, run.Code);
        Assert.Equal(26 * 40, Run.BestObj(run.Output));
        // The \n keeps a count of 4 from matching 40 or 41.
        Assert.Matches(@"No\. outsourced customers\s+= 4\n", File.ReadAllText(Path.Combine(dir, "Run Summary.txt")));
        Assert.Contains("#Outsrc= 4 ", File.ReadAllText(Path.Combine(dir, "Logfile-m9.log")));
    }
}
