/*
 * Event data holding a username, password and remember-me flag, all set by the constructor and
 * writable afterwards.
 */
using System;

namespace MauiRouteApp
{
	public class LoginEventArgs : EventArgs
	{
		public string Username { get; set; }
		public string Password { get; set; }
		public bool RememberMe { get; set; }

		public LoginEventArgs(string username, string password, bool rememberMe)
		{
			Username = username;
			Password = password;
			RememberMe = rememberMe;
		}
	}
}
