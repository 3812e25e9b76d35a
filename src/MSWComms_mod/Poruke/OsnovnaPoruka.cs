/*
 * Plain data record describing a message: sender and user, process, action, scope, the payload
 * object and its Type, plus a timestamp. It has no behaviour.
 */
using System;

namespace MSWComms.Poruke
{
	public class OsnovnaPoruka
	{
		public enum procesi {nedefinisan, prijem, porudzbina}
		public enum akcije {nedefinisan, novo, izmenjeno, obrisano, reset}
        public enum scopes { nedefinisan,slog, relacija, sve }

		public DateTime _timestamp;
		public Guid senderID;
        public int userID;
		public procesi proces;
		public akcije akcija;
        public scopes scope;
        public Type tip;
		public object objekat;
	}
}
