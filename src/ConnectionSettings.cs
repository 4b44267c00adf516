/*
 * Holds the settings for a connection: site cache and web server addresses, workspace folder,
 * upload and download timeouts, site cache and proxy credentials, and OpenID Connect details. The
 * OpenIdConnectSettings object is created with each ConnectionSettings and has no setter, so
 * callers fill in its fields in place.
 */
using System.Net;

namespace BCSyncUnlock
{
	public class ConnectionSettings
	{
		public string SiteCacheUrl { get; set; }
		public string PowerWebUrl { get; set; }
		public string WorkSpaceLocation { get; set; }
		public int DownloadTimeout { get; set; }
		public int UploadTimeout { get; set; }
		public NetworkCredential SiteCacheUserCredentials { get; set; }
		public string ProxyAddress { get; set; }
		public NetworkCredential ProxyUserCredentials { get; set; }
		public bool UseSiteCacheUserWorkspace { get; set; }
		public bool UseOpenIdConnectAuthentication { get; set; }
		public OpenIdConnectSettings OpenIdConnectSettings { get; } = new OpenIdConnectSettings();
	}

	public class OpenIdConnectSettings
	{
		public string IssuerUri { get; set; }
		public string ClientId { get; set; }
		public string ClientSecret { get; set; }
		public string M360TenantName { get; set; }
		public string M360Domain { get; set; }
	}
}
