/*
 * Saves the serial-link, window and burst settings of an AppConfig object to a text file beside
 * the executable and reads them back into the same object. SaveConfigFile writes each value on its
 * own line after a three-line '#' banner, and LoadConfigFile skips banner lines and assigns the
 * values in exactly the same order, so the two lists must be changed together. Both methods lock
 * the same per-instance object so a save and a load on one ConfigFile never interleave. Errors in
 * either direction are swallowed, and when the file is missing or cannot be opened only the serial
 * fields and device address get defaults.
 */
using System;
using System.IO;

namespace SensorConfig.Source.Base
{
	// ******************************************************************
	//							CLASS ConfigFile	
	// ******************************************************************
    internal class ConfigFile  
	{
		//default config file name
		private const string ApplConfigFileName = "SensorConfig.cfg";

		/// <summary>
		/// Lock object shared by SaveConfigFile and LoadConfigFile; it is created per instance, so
		/// locking only serializes calls made through this ConfigFile.
		/// </summary>
		private object FileManipulateKey;

		// reference to class AppConfig
		private AppConfig appConfig;

		// constructor
		public ConfigFile( AppConfig config )
		{
			// Loading writes into this object and saving reads from it.
			appConfig = config;

			FileManipulateKey = new object();
		}

        // save configuration to file
        internal void SaveConfigFile()
        {
            // Held for the whole write so a LoadConfigFile on this instance cannot read a
            // half-written file.
            lock (FileManipulateKey)
            {
                try
                {
                    // The second argument false makes the writer truncate and overwrite an
                    // existing file rather than append to it.
                    StreamWriter SW = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory +
                        ApplConfigFileName, false);
                    // The finally closes the writer even if a WriteLine throws, so the file handle
                    // is released before the outer catch discards the error.
                    try
                    {
                        // Each setting is preceded by three banner lines starting with '#'; the
                        // loader does not count them but skips any line longer than one character
                        // that begins with '#', so the banner wording can change without breaking
                        // loading.
                        SW.WriteLine("#######################");
                        SW.WriteLine("# Communication Speed #");
                        SW.WriteLine("#######################");
                        SW.WriteLine(appConfig.Speed);
                        SW.WriteLine("##########");
                        SW.WriteLine("# Parity #");
                        SW.WriteLine("##########");
                        SW.WriteLine(appConfig.Parity);
                        SW.WriteLine("############");
                        SW.WriteLine("# StopBits #");
                        SW.WriteLine("############");
                        SW.WriteLine(appConfig.StopBits);
                        SW.WriteLine("############");
                        SW.WriteLine("# DataBits #");
                        SW.WriteLine("############");
                        SW.WriteLine(appConfig.DataBits);
                        SW.WriteLine("###############");
                        SW.WriteLine("# CommTimeout #");
                        SW.WriteLine("###############");
                        SW.WriteLine(appConfig.CommTimeOut);
                        SW.WriteLine("############");
                        SW.WriteLine("# CommPort #");
                        SW.WriteLine("############");
                        SW.WriteLine(appConfig.CommPort);
                        SW.WriteLine("################");
                        SW.WriteLine("# Window Hight #");
                        SW.WriteLine("################");
                        SW.WriteLine(appConfig.WindowHeight.ToString());
                        SW.WriteLine("################");
                        SW.WriteLine("# Window Width #");
                        SW.WriteLine("################");
                        SW.WriteLine(appConfig.WindowWidth.ToString());
                        SW.WriteLine("##############");
                        SW.WriteLine("# Position X #");
                        SW.WriteLine("##############");
                        // A negative PositionY replaces both coordinates with 10, e.g. X=300,
                        // Y=-20 is saved as X=10, Y=10; otherwise both are written unchanged, even
                        // a negative X.
                        if (appConfig.PositionY < 0)
                        {
                            SW.WriteLine(10);
                            SW.WriteLine("##############");
                            SW.WriteLine("# Position Y #");
                            SW.WriteLine("##############");
                            SW.WriteLine(10);
                        }
                        else
                        {
                            SW.WriteLine(appConfig.PositionX);
                            SW.WriteLine("##############");
                            SW.WriteLine("# Position Y #");
                            SW.WriteLine("##############");
                            SW.WriteLine(appConfig.PositionY);
                        }
                        SW.WriteLine("###################");
                        SW.WriteLine("# Burst Charakter #");
                        SW.WriteLine("###################");
                        // BurstCharakter is written as its stored string; a value of exactly "#"
                        // survives a reload because the loader stops skipping at any line of
                        // length 0 or 1.
                        SW.WriteLine(appConfig.BurstCharakter);
                        SW.WriteLine("##########################");
                        SW.WriteLine("# Burst Character repeat #");
                        SW.WriteLine("##########################");
                        SW.WriteLine(appConfig.BurstCharRepeat);
                        SW.WriteLine("###############");
                        SW.WriteLine("# Burst delay #");
                        SW.WriteLine("###############");
                        SW.WriteLine(appConfig.BurstDelay);
                        SW.WriteLine("##################");
                        SW.WriteLine("# Simpple Repeat #");
                        SW.WriteLine("##################");
                        SW.WriteLine(appConfig.SimpleRepeat);
                        SW.WriteLine("################");
                        SW.WriteLine("# Burst Repeat #");
                        SW.WriteLine("################");
                        SW.WriteLine(appConfig.BurstRepeat);
                        SW.WriteLine("###########################");
                        SW.WriteLine("# Selected sensor address #");
                        SW.WriteLine("###########################");
                        SW.WriteLine(appConfig.AdresaZariadenia);
                        SW.WriteLine("############");
                        SW.WriteLine("# RTS type #");
                        SW.WriteLine("############");
                        SW.WriteLine(appConfig.RTSType);
                        SW.WriteLine("###############");
                        SW.WriteLine("# RTS timeout #");
                        SW.WriteLine("###############");
                        SW.WriteLine(appConfig.RTSTimeout);
                    }
                    finally
                    {
                        SW.Close();
                    }
                }
                catch (Exception)
                { }
            }
        }
            
        // load configuration file
        public void LoadConfigFile()
        {
            // Uses the same lock as SaveConfigFile, so a load waits for any save in progress on
            // this instance.
            lock (FileManipulateKey)
            {
                // A missing file is not treated as an error: the else branch applies the same
                // serial defaults as the open-failure path.
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + ApplConfigFileName))
                {
                    try
                    {
                        // If the reader cannot be opened, for example because access is denied,
                        // control goes to the outer catch, which applies defaults.
                        StreamReader SR = new StreamReader(AppDomain.CurrentDomain.BaseDirectory +
                            ApplConfigFileName);
                        try
                        {
                            // Any failure while reading, such as an unparsable number or ReadLine
                            // returning null at end of file so that sLine.Length throws, stops
                            // loading at that field; fields already assigned keep their new
                            // values, the rest keep whatever AppConfig held before, and the outer
                            // defaults are not applied.
                            try
                            {
                                string sLine = "";
                                // Reads until a line of length 0 or 1, or one not starting with
                                // '#'. For "# Parity #" the loop continues; for "0" it stops and
                                // that line is parsed. The same loop precedes every field.
                                do
                                {
                                    sLine = SR.ReadLine();
                                } while (sLine.Length > 1 && sLine[0] == '#');
                                appConfig.Speed = int.Parse(sLine);
                                do
                                {
                                    sLine = SR.ReadLine();
                                } while (sLine.Length > 1 && sLine[0] == '#');
                                appConfig.Parity = int.Parse(sLine);
                                do
                                {
                                    sLine = SR.ReadLine();
                                } while (sLine.Length > 1 && sLine[0] == '#');
                                appConfig.StopBits = int.Parse(sLine);
                                do
                                {
                                    sLine = SR.ReadLine();
                                } while (sLine.Length > 1 && sLine[0] == '#');
                                appConfig.DataBits = int.Parse(sLine);
                                do
                                {
                                    sLine = SR.ReadLine();
                                } while (sLine.Length > 1 && sLine[0] == '#');
                                appConfig.CommTimeOut = int.Parse(sLine);
                                do
                                {
                                    sLine = SR.ReadLine();
                                } while (sLine.Length > 1 && sLine[0] == '#');
                                // CommPort is taken as text without parsing, so the empty port
                                // name written after defaults reads back as an empty line, which
                                // ends the skip loop and yields "" again.
                                appConfig.CommPort = sLine;
                                do
                                {
                                    sLine = SR.ReadLine();
                                } while (sLine.Length > 1 && sLine[0] == '#');
                                appConfig.WindowHeight = int.Parse(sLine);

                                do
                                {
                                    sLine = SR.ReadLine();
                                } while (sLine.Length > 1 && sLine[0] == '#');
                                appConfig.WindowWidth = int.Parse(sLine);

                                do
                                {
                                    sLine = SR.ReadLine();
                                } while (sLine.Length > 1 && sLine[0] == '#');
                                // Positions are read exactly as saved; the substitution of 10 for
                                // a negative Y happens only when saving.
                                appConfig.PositionX = int.Parse(sLine);

                                do
                                {
                                    sLine = SR.ReadLine();
                                } while (sLine.Length > 1 && sLine[0] == '#');
                                appConfig.PositionY = int.Parse(sLine);

                                do
                                {
                                    sLine = SR.ReadLine();
                                } while (sLine.Length > 1 && sLine[0] == '#');
                                // Because the skip condition needs length greater than 1, a single
                                // "#" line here is accepted as the burst character.
                                appConfig.BurstCharakter = sLine;

                                do
                                {
                                    sLine = SR.ReadLine();
                                } while (sLine.Length > 1 && sLine[0] == '#');
                                appConfig.BurstCharRepeat = int.Parse(sLine);

                                do
                                {
                                    sLine = SR.ReadLine();
                                } while (sLine.Length > 1 && sLine[0] == '#');
                                // BurstDelay is kept as a string, so no numeric check happens on
                                // load.
                                appConfig.BurstDelay = sLine;

                                do
                                {
                                    sLine = SR.ReadLine();
                                } while (sLine.Length > 1 && sLine[0] == '#');
                                appConfig.SimpleRepeat = int.Parse(sLine);

                                do
                                {
                                    sLine = SR.ReadLine();
                                } while (sLine.Length > 1 && sLine[0] == '#');
                                appConfig.BurstRepeat = int.Parse(sLine);

                                do
                                {
                                    sLine = SR.ReadLine();
                                } while (sLine.Length > 1 && sLine[0] == '#');
                                appConfig.AdresaZariadenia = int.Parse(sLine);

                                do
                                {
                                    sLine = SR.ReadLine();
                                } while (sLine.Length > 1 && sLine[0] == '#');
                                appConfig.RTSType = int.Parse(sLine);

                                do
                                {
                                    sLine = SR.ReadLine();
                                } while (sLine.Length > 1 && sLine[0] == '#');
                                appConfig.RTSTimeout = int.Parse(sLine);
                            }
                            catch (Exception)
                            { }
                        }
                        finally
                        {
                            // Closes the reader whether or not the inner catch ran.
                            SR.Close();
                        }
                    }
                    catch (Exception)
                    {
                        // These defaults cover only the serial parameters, port and device
                        // address; window size, position, burst and RTS fields keep their current
                        // values.
                        appConfig.Speed = (int)NSerial.Speed.br2400;
                        appConfig.Parity = (int)NSerial.Parity.none;
                        appConfig.StopBits = (int)NSerial.StopBits.one;
                        appConfig.DataBits = (int)NSerial.DataBits.Bit8;
                        appConfig.CommTimeOut = (int)NSerial.TimeoutFactor.n50ms;
                        appConfig.CommPort = "";
                        appConfig.AdresaZariadenia = 0;
                    }
                }
                else
                {
                    // Same defaults as the open-failure path above; keep both blocks in step.
                    appConfig.Speed = (int)NSerial.Speed.br2400;
                    appConfig.Parity = (int)NSerial.Parity.none;
                    appConfig.StopBits = (int)NSerial.StopBits.one;
                    appConfig.DataBits = (int)NSerial.DataBits.Bit8;
                    appConfig.CommTimeOut = (int)NSerial.TimeoutFactor.n50ms;
                    appConfig.CommPort = "";
                    appConfig.AdresaZariadenia = 0;
                }
            }
        }	// end procedure
    }	// end class ConfigFile
}
