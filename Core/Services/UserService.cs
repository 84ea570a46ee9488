namespace Core.Services
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using System.Security.Principal;

    using Core.Interfaces;

    using Logging;

    /// <summary>
    /// Implements methods to query information about the interactive user.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class UserService : IUserService
    {
        /// <summary>
        /// Represents The logger.
        /// </summary>
        private readonly ILogger log;

        /// <summary>
        /// Initializes a new instance of the <see cref="UserService"/> class.
        /// </summary>
        public UserService()
            : this(LoggerManager.GetLogger("UserService"))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UserService"/> class.
        /// </summary>
        /// <param name="logger">
        /// The logger.
        /// </param>
        public UserService(ILogger logger)
        {
            this.log = logger;
        }

        /// <summary>
        /// Determines wether the user has admin access or not.
        /// </summary>
        /// <returns>
        /// returns true if the admin has admin access; else return false
        /// </returns>
        public bool IsUserAdmin()
        {
            // Returns true when the token is in the Administrators role now, or when the elevation
            // type is full or limited. A filtered admin token therefore counts, so true means the
            // user can act as admin, not that this process is elevated.
            this.log.Log(LogLevel.Trace, "Entered Method");
            WindowsIdentity identity = WindowsIdentity.GetCurrent();

            if (identity == null)
            {
                this.log.Log(LogLevel.Trace, "Couldn't get the current user identity");
                return false;
            }

            var principal = new WindowsPrincipal(identity);
            // Passes only while the Administrators group is enabled in the token. A limited token
            // of an admin fails here and goes on to the elevation-type check.
            if (principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                return true;
            }

            // Windows Vista is NT version 6.0. Older systems have no elevation type to query.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT ||
                Environment.OSVersion.Version.Major < 6)
            {
                // token elevation is only available from Windows Vista on
                return false;
            }

            var elevationResult = TokenElevationType.TokenElevationTypeDefault;

            // TOKEN_ELEVATION_TYPE is a 32-bit enum, so the buffer is sizeof(int), 4 bytes.
            int tokenInfLng = Marshal.SizeOf((int)elevationResult);
            IntPtr tokenInformation = Marshal.AllocHGlobal(tokenInfLng);
            try
            {
                // SetLastError on the import lets the Win32 error be read right after a failure.
                // The failure becomes an exception that the catch below turns into false. On
                // return tokenInfLng holds the bytes written.
                if (!GetTokenInformation(
                    identity.Token,
                    TokenInformationClass.TokenElevationType,
                    tokenInformation,
                    tokenInfLng,
                    out tokenInfLng))
                {
                    Exception exception = Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error());
                    throw new InvalidOperationException("Couldn't get token information", exception);
                }

                elevationResult = (TokenElevationType)Marshal.ReadInt32(tokenInformation);

                // Default (1) means no split token, and since the role check already failed that
                // means no admin rights. Full (2) is an elevated token. Limited (3) is the
                // filtered token of an admin.
                switch (elevationResult)
                {
                    case TokenElevationType.TokenElevationTypeDefault:
                        {
                            return false;
                        }

                    case TokenElevationType.TokenElevationTypeFull:
                        {
                            return true;
                        }

                    case TokenElevationType.TokenElevationTypeLimited:
                        {
                            return true;
                        }

                    default:
                        {
                            // Shouldn't occur
                            return false;
                        }
                }
            }
            catch (Exception ex)
            {
                this.log.LogException("Could not determine user permissions", ex);
                return false;
            }
            finally
            {
                // AllocHGlobal throws rather than returning zero, so this check only guards the
                // free.
                if (tokenInformation != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(tokenInformation);
                }

                this.log.Log(LogLevel.Trace, "Exited Method");
            }
        }

        /// <summary>
        /// Check if MITEVEX (non-admin) has permissions to perform required admin tasks.
        /// </summary>
        /// <returns>true if the permissions are there else false</returns>
        public bool CanNonAdminElevate()
        {
            // Returns false only when ConsentPromptBehaviorUser exists and reads as 0. A missing
            // key, a missing value, any other value or an exception all give true.
            try
            {
                this.log.Log(LogLevel.Trace, "Entered Method");
                // Check for 0 value in Registry key "HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System": value "ConsentPromptBehaviorUser"
                // if it is 0 then  the UAC is OFF.
                Microsoft.Win32.RegistryKey registryKeyPolicySystem = Microsoft.Win32.Registry.LocalMachine
                                                          .OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System");

                if (registryKeyPolicySystem != null)
                {
                    object consentPromptBehaviorUser =
                                                          registryKeyPolicySystem.GetValue(
                                                              "ConsentPromptBehaviorUser", null);
                    if (consentPromptBehaviorUser != null)
                    {
                        // Comparing ToString text treats a DWORD 0 and a string "0" alike.
                        if (consentPromptBehaviorUser.ToString() == "0")
                        {
                            return false;
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                this.log.LogException("Error occured at CanNonAdminElevate()", ex);
            }
            finally
            {
                this.log.Log(LogLevel.Trace, "Exited Method");
            }

            // Reached only after an exception, so an unreadable policy counts as able to elevate.
            return true;
        }

        /// <summary>
        /// TOKEN_ELEVATION_TYPE enum
        /// </summary>
        private enum TokenElevationType
        {
            /// <summary>
            /// Default only
            /// </summary>
            TokenElevationTypeDefault = 1,

            /// <summary>
            /// No divide
            /// </summary>
            TokenElevationTypeFull,

            /// <summary>
            /// Split
            /// </summary>
            TokenElevationTypeLimited
        }

        /// <summary>
        /// TOKEN_INFORMATION_CLASS enum
        /// </summary>
        private enum TokenInformationClass
        {
            /// <summary>
            /// The token user.
            /// </summary>
            TokenUser = 1,

            /// <summary>
            /// The token groups.
            /// </summary>
            TokenGroups,

            /// <summary>
            /// The token privileges.
            /// </summary>
            TokenPrivileges,

            /// <summary>
            /// The token owner
            /// </summary>
            TokenOwner,

            /// <summary>
            /// The token primary group
            /// </summary>
            TokenPrimaryGroup,

            /// <summary>
            /// The token default DACL
            /// </summary>
            TokenDefaultDacl,

            /// <summary>
            /// The token SOURCE.
            /// </summary>
            TokenSource,

            /// <summary>
            /// The token type.
            /// </summary>
            TokenType,

            /// <summary>
            /// The token impersonation level
            /// </summary>
            TokenImpersonationLevel,

            /// <summary>
            /// The token statistics
            /// </summary>
            TokenStatistics,

            /// <summary>
            /// The token restricted SI ds.
            /// </summary>
            TokenRestrictedSids,

            /// <summary>
            /// The token SE ssion id
            /// </summary>
            TokenSessionId,

            /// <summary>
            /// The token groups and privileges
            /// </summary>
            TokenGroupsAndPrivileges,

            /// <summary>
            /// The token SE ssion reference.
            /// </summary>
            TokenSessionReference,

            /// <summary>
            /// The token SA nd box inert
            /// </summary>
            TokenSandBoxInert,

            /// <summary>
            /// The token audit policy
            /// </summary>
            TokenAuditPolicy,

            /// <summary>
            /// The token origin.
            /// </summary>
            TokenOrigin,

            /// <summary>
            /// The token elevation type.
            /// </summary>
            TokenElevationType,

            /// <summary>
            /// The token linked token
            /// </summary>
            TokenLinkedToken,

            /// <summary>
            /// The token elevation.
            /// </summary>
            TokenElevation,

            /// <summary>
            /// The token has restrictions
            /// </summary>
            TokenHasRestrictions,

            /// <summary>
            /// The token access information
            /// </summary>
            TokenAccessInformation,

            /// <summary>
            /// The token virtualization allowed
            /// </summary>
            TokenVirtualizationAllowed,

            /// <summary>
            /// The token virtualization enabled
            /// </summary>
            TokenVirtualizationEnabled,

            /// <summary>
            /// The token integrity level
            /// </summary>
            TokenIntegrityLevel,

            /// <summary>
            /// The token u i access.
            /// </summary>
            TokenUiAccess,

            /// <summary>
            /// The token mandatory policy
            /// </summary>
            TokenMandatoryPolicy,

            /// <summary>
            /// The token logon sid
            /// </summary>
            TokenLogonSid,

            /// <summary>
            /// The max token information class
            /// </summary>
            MaxTokenInfoClass
        };

        /// <summary>
        /// Gets the elevation information for the current process. This information is used to determine
        /// whether the process is elevated. If you would like to determine whether this process is running
        /// with an administrative token, see <see cref="IUserService"/>
        /// </summary>
        /// <see cref="IUserService"/>
        /// <param name="tokenHandle"> A handle to the token from which information is retrieved.
        /// If <see cref="tokenInformationClass"/> = <see cref="TokenInformationClass.TokenSource"/> 
        /// then <see cref="tokenHandle"/> can be null to reference the current thread or process token.</param>
        /// <param name="tokenInformationClass">Specifies a value from the <see cref="TokenInformationClass"/> enumeration to identify
        /// the type of information the function retrieves.</param>
        /// <param name="tokenInformation">A pointer to a buffer the function fills with the requested information.
        /// The structure put into this buffer depends upon the type of information specified by the <see cref="TokenInformationClass"/> parameter.</param>
        /// <param name="tokenInformationLength">Specifies the size, in bytes, of the buffer pointed to by the <see cref="tokenInformation"/> parameter.
        /// If <see cref="tokenInformation"/> is <code>IntPtr.Zero</code>, the buffer length must be zero.</param>
        /// <param name="returnLength">A pointer to a variable that receives the number of bytes needed for the buffer pointed to by the <see cref="tokenInformation"/> parameter.
        /// If this variable receives a value of zero, the <see cref="tokenInformation"/> param is no longer required and may be null.</param>
        /// <returns>If the function succeeds, the return value is nonzero.
        /// If the function fails, the return value is zero. To get extended error information, call GetLastError.</returns>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(
            IntPtr tokenHandle,
            TokenInformationClass tokenInformationClass,
            IntPtr tokenInformation,
            int tokenInformationLength,
            out int returnLength);
    }
}
