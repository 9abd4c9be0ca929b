// Stand-in for the platform's verification framework and licence service. The host registers
// verify rules by id and runs them on app calls; the licence stand-in always refuses
// (IsViewOnlyUser answers true) and has no key or setting that changes that.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Kingdee.BOS.Verification;
using Kingdee.BOS.VerificationService;

namespace Kingdee.BOS.VerificationService
{
    public interface IVerifyService<TArgs, TRule>
    {
        VerifyResult Verify(Context ctx, TArgs verifyArgs);
    }

    public class VerifyResult
    {
        public bool IsSuccess { get; private set; }
        public string Message { get; private set; }

        public static VerifyResult CreateSuccessfulResult(string message)
        {
            return new VerifyResult { IsSuccess = true, Message = message };
        }

        public static VerifyResult CreateUnsuccessfulResult(string message)
        {
            return new VerifyResult { IsSuccess = false, Message = message };
        }
    }
}

namespace Kingdee.BOS.Verification
{
    public class CallServiceVeriServiceArgs
    {
        public NameValueCollection Properties { get; set; } = new NameValueCollection();
    }

    public class CallServiceRule
    {
    }
}

namespace Kingdee.BOS.VerificationHelper
{
    public static class AppServiceVerifier
    {
        /// <summary>The host's verify-rule registrations: verify id to rule type.</summary>
        private static readonly Dictionary<string, string> rules = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "3948CE52-C458-404E-8866-B962CF756789", "Kingdee.BOS.App.KDSService.KDSAppCallVerifyServiceRule,Kingdee.BOS.App.KDSService" },
        };

        /// <summary>Runs the rule registered under the id; throws when it refuses.</summary>
        public static void Check(Context ctx, string verifyId, NameValueCollection properties)
        {
            string typeName;
            if (!rules.TryGetValue(verifyId, out typeName))
            {
                return;
            }
            var rule = (IVerifyService<CallServiceVeriServiceArgs, CallServiceRule>)Activator.CreateInstance(Type.GetType(typeName, true));
            var result = rule.Verify(ctx, new CallServiceVeriServiceArgs { Properties = properties });
            if (!result.IsSuccess)
            {
                throw new KDBusinessException("", result.Message);
            }
        }
    }

    public static class LicenseVerifier
    {
        /// <summary>The licence stand-in grants no full licence: every user is view-only.</summary>
        public static bool IsViewOnlyUser(Context ctx)
        {
            return true;
        }
    }
}
