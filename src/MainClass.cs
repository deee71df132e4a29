using System;
using System.IO;
using System.Collections;

namespace SkypeReaderAllInOne
{
       /// <summary>
       /// Reads a chat-history database as one flat byte stream, record after record, and writes
       /// the messages that pass the optional sender and date filters to a text file.
       /// </summary>
       class MainClass
	{
		/// <summary>
  		/// input database file.
  		/// </summary>
		public static string databaseFile;
		
		/// <summary>
		/// output file.
		/// </summary>
		public static string outputFile;
		
		/// <summary>
		/// Chat messages filter for sender (who sent the message)
		/// </summary>
		public static string senderFilter = "";
		
		/// <summary>
		/// Date filter.
		/// </summary>
		public static DateTime dateFilter;

		public MainClass()
		{}

		/// <summary>
		/// Converts a Stream Object to byte array.
		/// </summary>
		/// <param name="stream">
		/// A  <see cref="Stream"/>
		/// </param>
		/// <param name="initialLength">
		/// A  <see cref="System.Int32"/>
		/// </param>
		/// <returns>
		/// A <see cref="System.Byte[]"/>
		/// </returns>
		public static byte[] ReadStreamToArray (Stream stream,int initialLength)
		{
			// Zero or a negative length falls back to a 32768-byte starting buffer.
			if (initialLength < 1)	
			{initialLength = 1024*32;}
			byte[] buffer = new byte[initialLength];
	        int totalRead = 0;
	        int chunkRead;
	        while ((chunkRead = stream.Read (buffer, totalRead, buffer.Length - totalRead)) > 0)
	        {
	            totalRead += chunkRead;
	            // When the buffer is exactly full, one extra byte is read before growing it. A
	            // stream that ends right at the buffer size is returned as it is, with no doubled
	            // copy.
	            if (totalRead == buffer.Length)
	            {
	               int nextByte = stream.ReadByte();
	               if (nextByte==-1) {return buffer;}
	               // The buffer doubles each time, for example 32768, then 65536, then 131072. The
	               // byte read ahead goes straight after the copied data.
	               byte[] newBuffer = new byte[buffer.Length * 2];
	               Array.Copy(buffer,newBuffer,buffer.Length);
	               newBuffer[totalRead] = (byte) nextByte;
	               buffer = newBuffer;
	               totalRead++;
	            }
	        }
	        // Trims the result to the bytes actually read.
	        byte[] result = new byte[totalRead];
	        Array.Copy(buffer,result,totalRead);
	        return result;
		}
		
		/// <summary>
		/// Parse the 5  bytes for the ataches timestamp into a convenient 4 bytes timestamp integer.
		/// </summary>
		/// <param name="timestamp">
		/// A  <see cref="System.Byte[]"/>
		/// </param>
		/// <returns>
		/// A <see cref="System.UInt32"/>
		/// </returns>
		public static uint TimeStampParse(byte[] timestamp)
		{
			// The five bytes form a little-endian base-128 number. Each byte gives its low 7 bits,
			// and byte 4 gives only bits 28 to 31. The shift left by 25 followed by a shift right
			// drops bit 7 of each byte. For example, bytes 0x85 0x01 0 0 0 give 5 + (1 << 7) =
			// 133. The array needs at least five elements.
			uint result = 0;
			result = timestamp[4];
			result = result<<28;
			
			uint part3 = 0;
			part3 = timestamp[3];
			part3 = part3<<25;
			part3 = part3>>4;
			result = result|part3;
			
			uint part2 = 0;
			part2 = timestamp[2];
			part2 = part2<<25;
			part2 = part2>>11;
			result = result|part2;
			
			uint part1=0;
			part1 = timestamp[1];
			part1 = part1<<25;
			part1 = part1>>18;
			result = result|part1;
			
			uint part0 =0;
			part0 = timestamp[0];
			part0 = part0<<25;
			part0 = part0 >> 25;
			result = result|part0;
			
			return result;
		}
		
		/// <summary>
		/// Displays the syntax for the one who don't know how to deal with this tool.
		/// </summary>
		public static void DisplayMiniHelp()
		{
			Console.WriteLine("Syntax: SkypeChatLogReader [<options>] -f <path_to_dbb_file>");
			Console.WriteLine("-----------------------------------------------------");
			Console.WriteLine("Available options:");
			Console.WriteLine("-o <output_file>");
			Console.WriteLine("By default SkypeChatLogReader save the result in inputFilename_todayDate.txt");
			Console.WriteLine("-s <sender_name>");
			Console.WriteLine("-d <date>");
			Console.WriteLine("Date format is expected as mm/dd/yyyy");
			Console.WriteLine("-----------------------------------------------------");
			Console.WriteLine("Copirights 2008 - Jordan Smith - part of BravoLor");
			Console.WriteLine();
		}
		
		/// <summary>
		/// Parse application arguments in order to filter out the unwated results.
		/// </summary>
		/// <param name="args">
		/// A  <see cref="System.String[]"/>
		/// </param>
		/// <returns>
		/// A <see cref="System.Boolean"/>
		/// </returns>
		public static bool CheckApplicationParameters(string[] args)
		{
			// Returns false to make Main show the help text and stop.
			if (args.Length == 0 ) {return false;}
			// An option given last has no value after it, so the help text is shown.
			if (Array.IndexOf(new string[] {"-f","-o","-d","-s"}, args[args.Length-1])>=0) {return false;}
			ArrayList arguments = new ArrayList();
			arguments.AddRange(args);
			// "-f" must appear exactly once. Its value is taken from the next argument.
			if ( arguments.LastIndexOf("-f")<0 || arguments.IndexOf("-f")!= arguments.LastIndexOf("-f"))
			    {
				Console.WriteLine("You must specify skype database filename and to specify it only once!");
				return false;
			    }
			databaseFile = (string)arguments[arguments.IndexOf("-f")+1];
			
			// If "-o" is missing or given more than once, the output name is the input path plus
			// day, month and year joined without separators or padding.
			if (arguments.LastIndexOf("-o")< 0 || arguments.IndexOf("-o") != arguments.LastIndexOf("-o"))
			  {
				outputFile = databaseFile+"_"+DateTime.Today.Day+DateTime.Today.Month+DateTime.Today.Year+".txt";
			  }
			else
			  {
				outputFile = (string)arguments[arguments.IndexOf("-o")+1];
			  }
			
			// This holds whenever "-d" appears at least once. The first occurrence is used.
			// DateTime.Parse reads the text with the invariant culture's rules, month first.
			if(arguments.LastIndexOf("-d")>=0 || arguments.IndexOf("-d")!=arguments.LastIndexOf("-d"))
			  {
				string dateText = (string)arguments[arguments.IndexOf("-d")+1];
				try
				  {
				  //MM/dd/yyyy format is expected.
				  dateFilter = DateTime.Parse(dateText, System.Globalization.CultureInfo.InvariantCulture);
				  }
				catch(Exception)
				  {
				  Console.WriteLine("Unexpected Date format");
				  return false;
				  }
			  }
			// As with "-d", the first "-s" gives the sender filter.
			if(arguments.LastIndexOf("-s")>=0 || arguments.IndexOf("-s")!= arguments.LastIndexOf("-s"))
			  {
			  senderFilter = (string)arguments[arguments.IndexOf("-s")+1];
			  }
			return true; 
		}
		
		/// <summary>
		/// Check if a message match any filter from application arguments.
		/// </summary>
		/// <param name="chatTimestamp">
		/// A  <see cref="DateTime"/>
		/// </param>
		/// <param name="sender">
		/// A  <see cref="System.String"/>
		/// </param>
		/// <param name="message">
		/// A  <see cref="System.String"/>
		/// </param>
		/// <returns>
		/// A <see cref="System.Boolean"/>
		/// </returns>
		public static bool IsFiltered(DateTime chatTimestamp,string sender,string message)
		{
			// A dateFilter still at DateTime.MinValue means no date filter was given.
			DateTime timestampZeroed = DateTime.MinValue;
			
			// True means the message is written. With no filters, every message passes.
			if (senderFilter=="" && dateFilter==timestampZeroed) {return true;}
			
			if (senderFilter!="" && dateFilter!=timestampZeroed)
			  {
			    bool filterSenderMatch = (sender.IndexOf(senderFilter)>=0);
			    // Only the calendar day is compared, so the time of day never matters.
			    bool filterDateMatch = (chatTimestamp.Date==dateFilter.Date);
			    if (filterSenderMatch && filterDateMatch)
			      {
			        return true;
			      }
			    return false;
			  }
			if (senderFilter!="" && dateFilter==timestampZeroed)
			  {
			    bool filterSenderMatch = (sender.IndexOf(senderFilter)>=0);
			    if (filterSenderMatch)
			      {
			        return true;
			      }
			    return false;
			  }	
			if (senderFilter=="" && dateFilter!=timestampZeroed)
			  {
			    bool filterDateMatch = (chatTimestamp.Date==dateFilter.Date);
			    if (filterDateMatch)
			      {
			        return true;
			      }
			    return false;
			  }
			return false;
		}
		
		public static void Main (string[] args)
                {
                   if (!CheckApplicationParameters(args))
                      {
                      DisplayMiniHelp();
                      return;
                      }
                      
                   // The writer is created before the database is opened, so the output file
                   // exists even if reading fails.
                   TextWriter TextFile = new StreamWriter(outputFile); 
                   
                   Console.WriteLine("Please wait ... this may take some time...");
                   try
                   {
                   using FileStream file  = File.OpenRead(databaseFile);
                   using BinaryReader binaryFile = new BinaryReader(file);
                   
                   // Each pass reads one record. Running past the end inside a record raises
                   // EndOfStreamException, which ends the whole scan. The using declarations
                   // close the reader and the file on every way out of this block.
                   while (file.Length!=file.Position)
                   {
                   // The first four bytes of a record are skipped. Bytes are then discarded one
                   // by one up to and including '#', as they may be binary and not valid UTF-8.
                   binaryFile.ReadBytes(4);
                   char tmp = (char)binaryFile.ReadByte();
                   while (tmp!='#')
                   {
                   tmp = (char)binaryFile.ReadByte(); //move thru
                   }
                   tmp = binaryFile.ReadChar(); //move to next char in order to skip '#'
                   
                   ArrayList SkypeIDCharList = new ArrayList(); //list of the chars we need in order to compose a string for the skype id
                   // The conversation id runs from after '#' up to ';'. The ';' is not kept.
                   while (tmp != ';') //get the string for the skype user id
                    {
                    SkypeIDCharList.Add(tmp);
                    tmp = binaryFile.ReadChar();
                    }
                   
                   char[] SkypeIDChars = (char[])(SkypeIDCharList.ToArray(typeof(char))); // chars in varibale character array
                   string SkypeID = new string(SkypeIDChars); // convert all those cool chars into a cool string:)
                   
                   byte doubleByte;
                   doubleByte = binaryFile.ReadByte();

                   bool valueFound = false;
                   while (!valueFound)
                    {
                    // Scans for the byte pair E5 03. After an E5 the next two bytes are consumed,
                    // so an E5 sitting second in that pair is not checked as a new start.
                    if (doubleByte==0xe5) //match!
                      {
                      doubleByte = binaryFile.ReadByte();
                      if (doubleByte==0x03)
                         {
                         valueFound = true;
                         break;//found the special marker and the chars to follow is the timestamp needed
                         }
                      doubleByte = binaryFile.ReadByte();
                      }
                    else
                      {
                      doubleByte = binaryFile.ReadByte();
                      }
                    }// end while

                   byte[] timestamp = new byte[10]; //create a timestamp of 10 bytes ...we exlude the e8. 03
                   doubleByte = binaryFile.ReadByte();
                   valueFound = false;
                   int indice = 0;
                   // Bytes up to the pair E8 03 are the timestamp. More than 10 of them overflow
                   // the array and land in the general catch. Only the first five are decoded.
                   while (!valueFound)
                    {
                    if (doubleByte==0xe8)
                      {
                      doubleByte = binaryFile.ReadByte();
                      if (doubleByte==0x03)
                         {
                         valueFound = true;
                         break;
                         }
                      else
                      {
                      timestamp[indice] = 0xe8; // the E8 was a timestamp byte, so it is kept
                      indice++;
                      timestamp[indice] = doubleByte;
                      indice++;
                      doubleByte = binaryFile.ReadByte();
                      }
                      }
		    else
		      {
		      timestamp[indice] = doubleByte;
		      indice++;
		      doubleByte = binaryFile.ReadByte();
		      }
		    }
                   uint integerTimestamp = TimeStampParse(timestamp); // compose the gathered timestamp bytes (5) into an UInt32
                   DateTime dateFrom1970 = DateTime.UnixEpoch;// reference timestamp value
                   // The decoded value counts seconds from 1970-01-01 00:00.
                   DateTime generatedTime = dateFrom1970.AddSeconds(integerTimestamp);
                   // gosh i think we ended the timestamp extraction
                   ArrayList SenderCharList = new ArrayList();
                   tmp = binaryFile.ReadChar();
                   // The sender name ends at the first NUL character. ReadChar decodes with the
                   // reader's default UTF-8 encoding, so one char may use several bytes.
                   while (tmp!='\0')
                   {
                   SenderCharList.Add(tmp);
                   tmp = binaryFile.ReadChar();
                   }
		   // now we looking for the special marker 252
		   doubleByte = binaryFile.ReadByte();
                   valueFound = false;
                   while (!valueFound)
                   {
                   // Skips up to the pair FC 03, which comes before the message text.
                   if (doubleByte==0xfc)
                     {
                     doubleByte = binaryFile.ReadByte();
                     if (doubleByte==0x03)
                       {
                        valueFound = true;
                        break;
                        }
                      doubleByte = binaryFile.ReadByte();
                     }
                   else
                     {
                     doubleByte = binaryFile.ReadByte();
                     }
                   }

                   char[] SkypeSender = (char[]) (SenderCharList.ToArray(typeof(char)));//now we have the string
                   string WhoSentThis = new string(SkypeSender);//convert to convenient one

		   //same here but this time we have the next value array for the message in the next segment
		   
                   ArrayList MessageByteList = new ArrayList();
                   doubleByte = binaryFile.ReadByte();
                   // The message text ends at the next NUL byte. Its bytes are decoded as UTF-8 at
                   // once, so a character that takes two chars, such as an emoji, is read whole.
                   while (doubleByte!=0x00)
                   {
                   MessageByteList.Add(doubleByte);
                   doubleByte = binaryFile.ReadByte();
                   }
                   byte[] TheMessage = (byte[]) (MessageByteList.ToArray(typeof(byte)));
                   string TheChatMessage = System.Text.Encoding.UTF8.GetString(TheMessage);
		   
                   if (IsFiltered(generatedTime,WhoSentThis,TheChatMessage))
                      {
		      try
		        {
		        // Output is the date as "MMMM dd yyyy", the sender in parentheses, the
		        // conversation id in brackets, then the message and a blank line.
		        TextFile.WriteLine("{0} ({1}) [{2}]",generatedTime.ToString("MMMM dd yyyy"),WhoSentThis,SkypeID);
		        TextFile.WriteLine(TheChatMessage);
		        TextFile.WriteLine();
		       }
		       catch (IOException)
		         {
		         Console.WriteLine("Error writing output file!");
		         }
		       catch (Exception e3)
		         {
		         // A failed write is reported and the scan moves on to the next record.
		         Console.WriteLine("Unknown exception!Please mail the information below to support@chatlogreader.example");
		         Console.WriteLine(e3.Message);
		         }
		      }
		      
                   }//while end;
                   
                   binaryFile.Close();
                   file.Close();
                   }
                   catch(EndOfStreamException)
                     {
                     Console.WriteLine("");
                     }
                   catch (Exception e2)
                     {
                     Console.WriteLine("Critical error!");
                     Console.WriteLine("Please send the message to support@chatlogreader.example in order to imporve this small tool");
                     Console.WriteLine(e2.Message);
                     }
                // Closing flushes everything buffered to the output file. This runs on every path
                // after the writer is created.
                TextFile.Close();
		Console.WriteLine("Done");
                }//end main
	}//end class
	
}
