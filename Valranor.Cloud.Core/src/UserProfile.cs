/*
 * Data contract for a user profile that is read from JSON and also filled in directly. Its
 * properties reconcile alternative fields: sub only fills Id while Id is empty, Email is stored
 * with one substring replaced, and Username falls back to the part of the email before '@'.
 */
using System;
using Valranor.Cloud.Toolkit;
using Valranor.Cloud.Toolkit.Extensions;
using Valranor.Cloud.Toolkit.Query;
using System.Runtime.Serialization;

[DataContract]
internal class UserProfile {
	[DataMember(Name = "id")]
	public string Id;
	[DataMember(Name = "name")]
	public string Name;
	[DataMember(Name = "sub")]
	public string Subject {
		get { return Id; }
		set {
			// A non-empty Id is never overwritten by sub.
			if(IsNullOrEmptyText(Id))
			{
				Id = value;
			}
		}
	}
	[DataMember(Name = "email")]
	public string Email {
		get { return _email; }
		// A null email stays null; any other value has every occurrence of one fixed substring
		// replaced.
		set { _email = value == null ? null : ReplaceText(value, Module.dq<string>(1644186656u), Module.dq<string>(2559634800u)); }
	}
	[DataMember(Name = "username")]
	public string Username {
		get {
			if(string.IsNullOrEmpty(_username) && !string.IsNullOrEmpty(_email))
			{
				// The derived username is cached in _username. An email without '@' makes IndexOf
				// return -1, and the Substring call throws.
				_username = _email.Substring(0, _email.IndexOf('@'));
			}
			return _username;
		}
		set { _username = value; }
	}

	string _email;
	string _username;

	internal static bool IsNullOrEmptyText(string text) {
		return string.IsNullOrEmpty(text);
	}

	internal static string ReplaceText(string text, string oldValue, string newValue) {
		return text.Replace(oldValue, newValue);
	}

	internal static int IndexOfAt(string text, char value) {
		return text.IndexOf(value);
	}

	internal static string SubstringRange(string text, int startIndex, int length) {
		return text.Substring(startIndex, length);
	}

}
