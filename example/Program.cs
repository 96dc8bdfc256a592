// The start: does the host's part for one driver through the job runner over a simulated part.
// dotnet run --project example -- <DriverClass> <FlowType> [--job N] [--bce N] [--region INDEX=FILE]...
//     [--set Property=Value]... [--uid HEX] [--sr HEX,HEX,HEX]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlgoApi;
using AlgoDioBase;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Host;

public static class Program
{
    /// <summary>
    /// Returns 2 for an unknown driver, flow or option, otherwise 0 when the job passed and 1 when
    /// it failed, so a script can tell a usage error from a failing job.
    /// </summary>
    public static int Main(string[] args)
    {
        // Every non-abstract BaseAlgo subclass in the driver assembly can be chosen; sorting by
        // name keeps the list printed on a usage error in a fixed order.
        Type[] drivers = typeof(AlgoGD25.AlgoGd25).Assembly.GetTypes()
            .Where(type => typeof(BaseAlgo).IsAssignableFrom(type) && !type.IsAbstract).OrderBy(type => type.Name).ToArray();
        Type driverType = drivers.FirstOrDefault(type => args.Length > 0 && type.Name == args[0]);
        // The driver name must match exactly. Enum.TryParse here is case-sensitive and also
        // accepts a plain number, which need not match a named flow.
        if (driverType == null || args.Length < 2 || !Enum.TryParse(args[1], out ExecutionFlowType flow))
        {
            Console.WriteLine("usage: <DriverClass> <FlowType> [--job N] [--bce N] [--region INDEX=FILE]... [--set Property=Value]... [--uid HEX] [--sr HEX,HEX,HEX]");
            Console.WriteLine("drivers: " + string.Join(", ", drivers.Select(type => type.Name)));
            Console.WriteLine("flows: " + string.Join(", ", Enum.GetNames(typeof(ExecutionFlowType))));
            return 2;
        }

        int job = 0, bce = 4;
        byte[] uniqueId = Convert.FromHexString("0102030405060708090A0B0C0D0E0F10");
        byte[] status = null;
        var ranges = new List<MemoryRange>();
        var settings = new Dictionary<string, string>();
        // Options come in name-value pairs from args[2] on. A last name with no value is skipped:
        // with five arguments, only args[2] and args[3] are read.
        for (int i = 2; i + 1 < args.Length; i += 2)
        {
            string value = args[i + 1];
            switch (args[i])
            {
                case "--job": job = int.Parse(value); break;
                case "--bce": bce = int.Parse(value); break;
                case "--uid": uniqueId = Convert.FromHexString(value); break;
                // Each comma-separated piece is read as hex, so "9C,02" gives two bytes; pieces
                // past the third are never used.
                case "--sr": status = value.Split(',').Select(hex => Convert.ToByte(hex, 16)).ToArray(); break;
                case "--region":
                    // Splitting at the first '=' only keeps any later '=' in the file path.
                    // StartAddress is left at its default of 0.
                    string[] region = value.Split('=', 2);
                    ranges.Add(new MemoryRange { MemoryRegionIndex = int.Parse(region[0]), Data = File.ReadAllBytes(region[1]) });
                    break;
                case "--set":
                    string[] setting = value.Split('=', 2);
                    // A property set twice keeps its last value.
                    settings[setting[0]] = setting[1];
                    break;
                default:
                    Console.WriteLine($"unknown option {args[i]}");
                    return 2;
            }
        }

        var driver = (BaseAlgo)Activator.CreateInstance(driverType);
        // The simulated array holds NumUserPages * PageSize bytes; for example, 0x10000 pages of
        // 256 bytes give 0x1000000. ChipId and both sizes are read from the new driver before the
        // job runs.
        var part = new SimulatedFlashPart(driver.ChipId, uniqueId, driver.NumUserPages * driver.PageSize);
        // Registers left out of --sr become 0: "--sr 9C" sets register 1 to 0x9C and registers 2
        // and 3 to 0.
        if (status != null)
        {
            part.StatusRegister1 = status[0];
            part.StatusRegister2 = status.Length > 1 ? status[1] : (byte)0;
            part.StatusRegister3 = status.Length > 2 ? status[2] : (byte)0;
        }

        JobResult result = JobRunner.Run(driver, new AlgoFpgaApiv04(part), flow, job, bce, ranges, settings);
        foreach (string step in result.Steps)
            Console.WriteLine("step: " + step);
        foreach (DriverValidationError error in result.ValidationErrors)
            Console.WriteLine("validation error: " + error);
        if (result.DeviceInfo != null)
            Console.WriteLine("device info: " + result.DeviceInfo);
        Console.WriteLine(result.Passed ? "PASS" : "FAIL");
        return result.Passed ? 0 : 1;
    }
}
