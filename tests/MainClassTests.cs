using System;
using System.Globalization;
using System.IO;
using SkypeReaderAllInOne;
using Xunit;

namespace ChatHistoryReader.Tests
{
	/// <summary>
	/// Runs the program as a user does, on tests/chat.dbb, and reads its output file and console.
	/// Main keeps its options in static fields, so all its tests stay in this one class.
	/// </summary>
	public class MainClassTests : IDisposable
	{
		const string AliceOn25 = "December 25 2008 (alice) [alice/$bob]\nMerry Christmas!\n\n";
		const string BobOn25 = "December 25 2008 (bob) [alice/$bob]\nThanks, you too\n\n";
		const string CarolOn26 = "December 26 2008 (carol) [carol/$alice]\nCafé tomorrow?\n\n";
		const string AliceOn26 = "December 26 2008 (alice) [carol/$alice]\nSure, at nine 🙂\n\n";

		/// <summary>
		/// The options as the program starts with them, read before any run changes them.
		/// </summary>
		static readonly string startSenderFilter = MainClass.senderFilter;
		static readonly DateTime startDateFilter = MainClass.dateFilter;

		readonly string database = Path.Combine(AppContext.BaseDirectory, "chat.dbb");
		readonly string folder = Directory.CreateTempSubdirectory().FullName;
		readonly string output;

		public MainClassTests()
		{
			output = Path.Combine(folder, "out.txt");
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		/// <summary>
		/// Runs Main with the starting options and returns what it printed. The culture writes dates
		/// day first, so a date filter that passes is read month first whatever the machine's culture.
		/// </summary>
		static string Run(params string[] args)
		{
			CultureInfo.CurrentCulture = new CultureInfo("en-GB");
			MainClass.senderFilter = startSenderFilter;
			MainClass.dateFilter = startDateFilter;
			StringWriter console = new StringWriter();
			Console.SetOut(console);
			MainClass.Main(args);
			return console.ToString();
		}

		[Fact]
		public void ExportWritesEveryMessageToOutputFile()
		{
			Run("-f", database, "-o", output);
			Assert.Equal(AliceOn25 + BobOn25 + CarolOn26 + AliceOn26, File.ReadAllText(output));
		}

		[Fact]
		public void ExportWithoutOutputOptionWritesBesideInput()
		{
			string copy = Path.Combine(folder, "chat.dbb");
			File.Copy(database, copy);
			Run("-f", copy);
			DateTime today = DateTime.Today;
			string expected = copy + "_" + today.Day + today.Month + today.Year + ".txt";
			Assert.Equal(AliceOn25 + BobOn25 + CarolOn26 + AliceOn26, File.ReadAllText(expected));
		}

		[Theory]
		[InlineData("-s alice", AliceOn25 + AliceOn26)]
		[InlineData("-d 12/25/2008", AliceOn25 + BobOn25)]
		[InlineData("-s alice -d 12/26/2008", AliceOn26)]
		public void FiltersKeepOnlyMatchingMessages(string filters, string expected)
		{
			Run(("-f " + database + " -o " + output + " " + filters).Split(' '));
			Assert.Equal(expected, File.ReadAllText(output));
		}

		[Theory]
		[InlineData("", "Syntax:")]
		[InlineData("-o OUT", "specify it only once!")]
		[InlineData("-f a.dbb -f b.dbb -o OUT", "specify it only once!")]
		[InlineData("-f a.dbb -o OUT -d 13/45/2008", "Unexpected Date format")]
		public void MistakesShowHelpAndWriteNothing(string args, string message)
		{
			string printed = Run(args.Replace("OUT", output).Split(' ', StringSplitOptions.RemoveEmptyEntries));
			Assert.Contains(message, printed);
			Assert.Contains("Date format is expected as mm/dd/yyyy", printed);
			Assert.False(File.Exists(output));
		}

		[Fact]
		public void UnreadableDatabaseReportsCriticalErrorThenDone()
		{
			string printed = Run("-f", Path.Combine(folder, "missing.dbb"), "-o", output);
			Assert.Contains("Critical error!", printed);
			Assert.Contains("Could not find file", printed);
			Assert.EndsWith("Done" + Environment.NewLine, printed);
		}

		[Fact]
		public void TimeStampParseJoinsSevenBitsOfEachByte()
		{
			Assert.Equal(133u, MainClass.TimeStampParse(new byte[] { 0x85, 0x01, 0, 0, 0 }));
			uint christmasMorning = (uint)(new DateTime(2008, 12, 25, 10, 0, 0) - new DateTime(1970, 1, 1)).TotalSeconds;
			Assert.Equal(christmasMorning, MainClass.TimeStampParse(new byte[] { 0xA0, 0xB3, 0xCD, 0xCA, 0x04 }));
		}

		[Theory]
		[InlineData(10)]
		[InlineData(100)]
		[InlineData(0)]
		public void ReadStreamToArrayReturnsWholeStream(int initialLength)
		{
			byte[] data = new byte[100];
			new Random(1).NextBytes(data);
			Assert.Equal(data, MainClass.ReadStreamToArray(new MemoryStream(data), initialLength));
		}
	}
}
