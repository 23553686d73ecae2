/*
 * Defines a connection exception that carries an integer error code next to the message. Three
 * subclasses each fix the code to one of the constants: lost connection, opening failure and RFi
 * settings failure. Callers can either switch on ErrorCode or catch the subclass.
 */
using System;
using System.Net.Sockets;
using Evrivik.Classes;

namespace Evrivik.Protocols
{
	public class ConnectionException:Exception
	{
		public const int ErrorConnectionLost=1;
		public const int ErrorConnectionOpening=2;
		public const int ErrorRFiSettings=3;

		/// <summary>
		/// Stays 0 when a constructor without an errorCode argument is used, so 0 means no code was
		/// given; the constants start at 1.
		/// </summary>
		private int errorCode;

		public ConnectionException(string message):base(message)
		{}

		public ConnectionException(int errorCode):base()
		{
			this.errorCode=errorCode;
		}

		public ConnectionException(string message,Exception innerException):base(message,innerException)
		{
		}

		public ConnectionException(int errorCode,string message,Exception innerException):base(message,innerException)
		{
			this.errorCode=errorCode;
		}

		public int ErrorCode
		{
			get{return errorCode;}
		}
	}
	public class ConnectionLostException:ConnectionException
	{
		public ConnectionLostException():base(ConnectionException.ErrorConnectionLost)
		{}
	}
	public class ConnectionOpeningException:ConnectionException
	{
		public ConnectionOpeningException(Exception e):base(ConnectionException.ErrorConnectionOpening,"Error opening connection.",e)
		{}
	}
	public class ConnectionRFiSettingsException:ConnectionException
	{
		public ConnectionRFiSettingsException(Exception e):base(ConnectionException.ErrorRFiSettings,"Unable to set RFi Settings.",e)
		{}
	}
}
