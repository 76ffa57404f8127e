/*
 * Runs the console host's Main in-process with scripted standard input and captured standard
 * output. It checks the commands' text and exit codes for the Sample and Monitor types, a missing
 * database file, and an unknown data type.
 */
using System;
using System.IO;
using Xunit;

namespace LorraRio.Tests
{
	public class ExampleTests
	{
		static string Run(int exitCode, string input, params string[] args)
		{
			// Both console streams are saved so the finally block can put them back. If they were
			// not restored, a failed assertion would leave later tests writing into this
			// StringWriter.
			TextReader stdin = Console.In;
			TextWriter stdout = Console.Out;
			StringWriter output = new StringWriter();
			try
			{
				Console.SetIn(new StringReader(input));
				Console.SetOut(output);
				Assert.Equal(exitCode, LorraRioHost.Program.Main(args));
			}
			finally
			{
				Console.SetIn(stdin);
				Console.SetOut(stdout);
			}
			return output.ToString();
		}

		[Fact]
		public void TheHostDrivesTheSampleTierAndReportsErrors()
		{
			using (TestDatabase db = new TestDatabase())
			{
				string output = Run(0, "test\nget\nrefresh new\nfly\n", db.File, "Sample");
				Assert.Contains("Data types: Sample, Monitor", output);
				Assert.Contains("Connection OK", output);
				Assert.Contains("Table ElementLines (3 rows)", output);
				Assert.Contains("  3 | S1 | ", output);
				Assert.Contains("Refresh: no new data", output);
				Assert.Contains("Unknown command: fly", output);

				output = Run(0, "browse\nquit\nget\n", db.File + ".missing", "Sample");
				Assert.Contains("Error: Failed getting Browser Data - Failed Loading Sample Data - Cannot open the database", output);
				Assert.Contains("Data Type 'Spectrum' could not be found", Run(1, "", db.File, "Spectrum"));

				// "start 1 x" passes a value that is not a number. An error is expected, and
				// monitoring must stay off.
				output = Run(0, "start 1 x\nstatus\n", db.File, "Monitor");
				Assert.Contains("Error: ", output);
				Assert.Contains("Monitoring: False", output);
			}
		}
	}
}
