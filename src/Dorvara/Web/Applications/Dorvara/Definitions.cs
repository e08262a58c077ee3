/*
 * Holds the licensing web service's file names, function names and URL templates. The templates
 * are composite format strings filled with string.Format, and each one builds on DorvaraUrl or
 * DorvaraRpcUrl through compile-time concatenation.
 */
namespace Dorvara.Web.Applications.Dorvara
{
	public static class Definitions
	{
		public const string Windows64BitInstallerFileName = "win64.msi";
		public const string Windows32BitInstallerFileName = "win32.msi";
		public const string OSX64BitInstallerFileName = "osx.pkg";
		public const string DorvaraUrl = @"https://licensing-vendor.example/";
		/// <summary>
		/// Ends in "func=", so a function name appends as its value and any further parameters
		/// follow with "&amp;".
		/// </summary>
		public const string DorvaraRpcUrl = DorvaraUrl + "rpc.aspx?func=";
		public const string AssignLicenseFunctionName = "AssignLicense";
		public const string ReleaseLicenseFunctionName = "ReleaseLicense";
		public const string GetUserRoleDownloadStatusFunctionName = "GetUserRoleDownloadStatus";
		public const string CanUseLicenseManagerFunctionName = "CanUseLicenseManager";
		public const string GetAssignedLicenseCountFunctionName = "GetAssignedLicenseCount";
		public const string GetUnassignedLicenseCountFunctionName = "GetUnassignedLicenseCount";
		public const string GetProjectVersionFunctionName = "GetProjectVersion";

		/// <summary>
			/// {0} User
			/// {1} Password
			/// {2} Computer System Name
			/// {3} Windows version
			/// </summary>
			public const string AssignLicenseUrl =
				DorvaraRpcUrl + "AssignLicense&u={0}&p={1}&r={2}&w={3}";

			/// <summary>
			/// Token variant of AssignLicenseUrl: {0} fills t and {1} fills w.
			/// </summary>
			public const string AssignLicenseWithTokenUrl =
				DorvaraRpcUrl + "AssignLicense&t={0}&w={1}";

			/// <summary>
			/// Five placeholders, and the backtick between {2} and {3} is literal text. Authorizer
			/// fills them with hardware id, token, machine name, OS version, and the license count
			/// or "all" when the count is -1.
			/// </summary>
			public const string AssignAndDownloadLicenseServerUrl =
				DorvaraUrl + "licenseServer.{0}.{1}.{2}`{3}.{4}.zip";

			/// <summary>
			/// Only {0} is substituted.
			/// </summary>
			public const string DownloadLicenseServerUrl =
				DorvaraUrl + "licenseServer.{0}.zip";

			/// <summary>
			/// {0} Access Token
			/// </summary>
			public const string GetUnassignedLicenseCountUrl =
				DorvaraRpcUrl + "GetUnassignedLicenseCount&t={0}";

			/// <summary>
			/// {0} Access Token
			/// {1} Hardware ID
			/// </summary>
			public const string GetAssignedLicenseCountUrl =
				DorvaraRpcUrl + "GetAssignedLicenseCount&t={0}&h={1}";

			/// <summary>
			/// {0} User
			/// {1} Password
			/// {2} Computer System Name
			/// {3} Windows version
			/// </summary>
			public const string ReleaseLicenseUrl =
				DorvaraRpcUrl +
					"ReleaseLicense&u={0}&p={1}&r={2}&w={3}";

			/// <summary>
			/// Takes the same arguments as AssignLicenseWithTokenUrl but calls ReleaseLicense.
			/// </summary>
			public const string ReleaseLicenseWithTokenUrl =
				DorvaraRpcUrl + "ReleaseLicense&t={0}&w={1}";
    }
}
