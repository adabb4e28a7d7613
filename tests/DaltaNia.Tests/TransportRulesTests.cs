/*
 * Checks SDK rules by calling members directly, without sending requests: the form of
 * MTransport.Sign's signature, the timestamp on a multipart URL, how ErrorHandler turns codes into
 * results, how InitializationService reads the service's JSON answers, and how MgExchanger sends
 * messages to its actions. Each test builds its objects itself or gets them through
 * MServiceManager.GetService, so each result depends only on the input shown.
 */
using System.Security.Cryptography;
using System.Text;
using DaltaNia.Models;
using DaltaNia.Services.Core.Common;
using DaltaNia.Services.Core.Transport;
using DaltaNia.Services.LogicService;
using Xunit;

namespace DaltaNia.Tests
{
    public class TransportRulesTests
    {
        [Fact]
        public void Sign_GivesDerSignatureThatThePublicKeyVerifies_AndUnderscoreForABadKey()
        {
            // A new P-256 key; its PKCS#8 export in base64 is the secretKey form that Sign takes.
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var secretKey = Convert.ToBase64String(key.ExportPkcs8PrivateKey());

            // Many signatures, so that r and s with leading zeros and high bits are met.
            for (var i = 0; i < 32; i++)
            {
                var content = "device-" + i;
                var signature = Convert.FromBase64String(MTransport.Sign(secretKey, content));
                // 0x30 is the ASN.1 SEQUENCE tag, so the signature is DER-encoded rather than raw
                // r and s, and VerifyData with Rfc3279DerSequence confirms it matches the content
                // hashed with SHA-256.
                Assert.Equal(0x30, signature[0]);
                Assert.True(key.VerifyData(Encoding.UTF8.GetBytes(content), signature,
                    HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
            }

            // For a key that fails to load, Sign returns "_" instead of a signature.
            Assert.Equal("_", MTransport.Sign("bm90IGEga2V5", "device"));
        }

        [Fact]
        public void MultipartTransport_PutsItsTimestampInTheQuery_WithOrWithoutParameters()
        {
            var transport = MTransport.Create(MServiceManager.GetService<InitializationService>(), MTransportType.Multipart);
            transport.Url = "https://ad-api.example/upload";
            // With no parameters, the query holds only the digit timestamp "_"; once unitId is
            // added it comes first, escaped, and "_" follows after an ampersand.
            Assert.Matches(@"^https://ad-api\.example/upload\?_=\d+$", transport.GetBuildUrl());

            transport.Parameters["unitId"] = "u 1";
            Assert.Matches(@"^https://ad-api\.example/upload\?unitId=u%201&_=\d+$", transport.GetBuildUrl());
        }

        [Fact]
        public void MakeErrorResult_ListedCodeIsAnError_UnlistedCodeIsASuccess()
        {
            // TransportError maps to code 0x100a and gives a failed result whose message is that
            // code's entry in ErrorList.
            var listed = ErrorHandler.MakeErrorResult(ErrorHandler.ErrorCode.TransportError);
            Assert.False(listed.ReturnValue);
            Assert.Equal(0x100a, listed.ErrorCode);
            Assert.Equal(ErrorHandler.ErrorList[0x100a], listed.ErrorMessage);

            // The ErrorType overload maps NoInit to 0x64, and the shared DefaultResult is a
            // failure.
            Assert.Equal(0x64, ErrorHandler.MakeErrorResult(ErrorType.NoInit).ErrorCode);
            Assert.False(ProcessResult.DefaultResult.ReturnValue);

            // A code missing from ErrorList gives a successful result with no message, so only
            // listed codes count as errors.
            var unlisted = ErrorHandler.MakeErrorResult(0x7777);
            Assert.True(unlisted.ReturnValue);
            Assert.Null(unlisted.ErrorMessage);
        }

        [Fact]
        public void InitializationService_ParsesTokenAnswer_FailedAnswer_AndUnreadableAnswer()
        {
            var service = MServiceManager.GetService<InitializationService>();
            // Parse sends one answer through ProcessResult under the "INIT" command, starting from
            // a null result that ProcessResult fills through the ref parameter.
            ProcessResult Parse(string answer)
            {
                var transport = MTransport.Create(service);
                transport.ParseCommand = "INIT";
                ProcessResult result = null;
                service.ProcessResult(transport, ref result, answer);
                return result;
            }

            // A success answer puts an AccessToken2 in Tag, with every data field copied,
            // including adRotationInterval 7.
            var ok = Parse("{\"success\":true,\"data\":{\"token\":\"t1\",\"refreshToken\":\"r1\",\"sessionId\":\"s1\",\"region\":\"CN\",\"adClosable\":true,\"adRotationInterval\":7}}");
            Assert.True(ok.ReturnValue);
            var token = Assert.IsType<AccessToken2>(ok.Tag);
            Assert.Equal(("t1", "r1", "s1", "CN", true, 7),
                (token.Token, token.RefreshToken, token.SessionId, token.Region, token.AdClosable, token.AdRotationInterval));

            // An answer with success false gives a failed result with ErrorCode 1.
            var refused = Parse("{\"success\":false,\"message\":\"app not found\"}");
            Assert.False(refused.ReturnValue);
            Assert.Equal(1, refused.ErrorCode);

            // An answer that is not JSON gives back the shared DefaultResult instance itself.
            Assert.Same(ProcessResult.DefaultResult, Parse("<html>"));
        }

        [Fact]
        public void MgExchanger_RoutesEachMethodToItsAction()
        {
            // Each action records the fields it received, so the list checks both which action was
            // chosen and how its body was parsed.
            var seen = new List<string>();
            var exchanger = new MgExchanger
            {
                RewardedAdAction = m => seen.Add("rewardedAd:" + m.CommandType),
                ShowAdAction = c => seen.Add($"showAd:{c.UnitId}:{c.AdType}:{c.Media}:{c.Comment}"),
                ReportFulfilmentAction = c => seen.Add($"report:{c.UnitId}:{c.ResourceId}:{c.MaterialId}:{c.RewardId}"),
                CmpAction = m => seen.Add("CMP:" + m.CommandType + ":" + m.Payload),
                FeedbackAction = m => seen.Add("feedback:" + m.CommandType),
            };

            // For rewardedAd, MgExchange returns an empty string.
            Assert.Equal(string.Empty, exchanger.MgExchange("rewardedAd", "{\"commandType\":\"rewardedSlotReady\"}"));
            // adType 6 reaches ShowAdAction as the enum value Reward.
            exchanger.MgExchange("showAd", "{\"unitId\":\"u1\",\"adType\":6,\"media\":\"video\",\"comment\":\"c\"}");
            exchanger.MgExchange("reportAdRewardFulfillment", "{\"unitId\":\"u1\",\"resourceId\":\"r\",\"materialId\":\"m\",\"rewardId\":\"w\"}");
            // The payload is a JSON string that holds escaped JSON; the action receives it
            // unescaped as {"width":3}.
            exchanger.MgExchange("CMP", "{\"commandType\":\"CMPWindowResize\",\"payload\":\"{\\\"width\\\":3}\"}");
            exchanger.MgExchange("feedback", "{\"commandType\":\"closeWindow\"}");
            // An unknown method name and a showAd body that is not JSON call no action, so the
            // recorded list ends with the feedback entry.
            exchanger.MgExchange("unknown", "{}");
            exchanger.MgExchange("showAd", "not json");

            Assert.Equal(new[]
            {
                "rewardedAd:rewardedSlotReady",
                "showAd:u1:Reward:video:c",
                "report:u1:r:m:w",
                "CMP:CMPWindowResize:{\"width\":3}",
                "feedback:closeWindow",
            }, seen);
        }
    }
}
