/*
 * Turns a parsed login reply dictionary into a typed result. isValidLoginResponse is true only
 * when the reply has an isRootUser key whose value parses as true. A missing key is logged as an
 * error instead. The remaining fields are copied as strings, and ToString formats them for
 * logging.
 */
using UnityEngine;
using System.Collections.Generic;


namespace ZendeNor
{
	public class LoginResponse
	{
		public bool isValidLoginResponse;
		public bool emailVerified;
		public bool isRootUser;
		public string email;
		public string username;
		public string objectId;
		public string sessionToken;


		public static LoginResponse fromDictionary( Dictionary<string,object> dict )
		{
			var response = new LoginResponse();
			// This field is read first and without a ContainsKey check, so a missing emailVerified
			// key, or a value that bool.Parse rejects, throws before any other field is set.
			response.emailVerified = bool.Parse( dict["emailVerified"].ToString() );

			// before we check any other values, make sure the user is a Root user since that is all we allow
			if( dict.ContainsKey( "isRootUser" ) )
			{
				response.isRootUser = bool.Parse( dict["isRootUser"].ToString() );
				response.isValidLoginResponse = response.isRootUser;
			}
			else
			{
				response.isValidLoginResponse = false;
				Debug.LogError( "it appears that you are trying to login with a non-root account. Only root accounts can access the Plugin Manager" );
			}

			response.email = dict["email"].ToString();
			response.username = dict["username"].ToString();
			response.objectId = dict["objectId"].ToString();
			response.sessionToken = dict["sessionToken"].ToString();

			return response;
		}


		public override string ToString()
		{
			return string.Format( "[LoginResponse] email: {0}, emailVerified: {1}, objectId: {2}, sessionToken: {3}, isRootUser: {4}", email, emailVerified, objectId, sessionToken, isRootUser );
		}
	}
}
