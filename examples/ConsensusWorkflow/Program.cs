using System;
using System.Linq;

namespace ConsensusWorkflow
{
    /// <summary>
    /// Plays the host: builds the report from a study folder, runs the NormalisationPlus node and
    /// the limma node after it, and prints every entity table. Log lines go to standard error.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: mono ConsensusWorkflow.exe <study folder> [Name=Value ...]");
                return 1;
            }

            var study = StudyReport.Load(args[0]);
            study.Run(args.Skip(1).Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(a => a[0], a => a[1]));
            study.Print(Console.Out);
            return 0;
        }
    }
}
