/*
 * Splits a comma-separated parameter string into properties, following an operation type fixed at
 * construction, and then answers an install check for that type. For CheckInstall, the first four
 * parts become Id, AdvertplaceId, AdvertId and PfnName. For Reward, the first part is Id and the
 * integer part of the second becomes PwGold. CheckInstall passes Id and PfnName to
 * AppInstallChecker and reports the result as the text "success" or "fail".
 */
using System.Linq;
using DaltaNia.Services.Apis;

namespace DaltaNia.Utilities
{
    class IntegralWallHelper
    {
        private readonly IntegralWallOpType _op;

        public IntegralWallHelper(string param, IntegralWallOpType type)
        {
            _op = type;
            switch (_op)
            {
                case IntegralWallOpType.CheckInstall:
                    ParseCheckInstallParam(param);
                    break;
                case IntegralWallOpType.Reward:
                    ParseRewardParam(param);
                    break;
            }
        }

        private void ParseCheckInstallParam(string param)
        {
            //param 解析
            string[] values = param.Split(',');
            // With fewer than four parts, every property stays null.
            if (values.Length < 4)
            {
                return;
            }
            Id = values[0];
            AdvertplaceId = values[1];
            AdvertId = values[2];
            PfnName = values[3];
        }

        private void ParseRewardParam(string param)
        {
            //param 解析
            string[] values = param.Split(',');
            if (values.Length < 2)
            {
                return;
            }
            Id = values[0];
            // PwGold is set only when the second part holds a dot, and it takes the text before
            // the first dot: "7,12.50" gives Id "7" and PwGold "12", while "7,12" leaves PwGold
            // null.
            if (!values[1].Contains("."))
            {
                return;
            }

            string[] strArr = values[1].Split('.');
            if (strArr.Any() != true)
            {
                return;
            }
            PwGold = strArr[0];
        }

        public string CheckInstall()
        {
            switch (_op)
            {
                case IntegralWallOpType.CheckInstall:
                    AppInstallChecker checker = new AppInstallChecker(Id, PfnName);
                    return checker.Check() ? "success" : "fail";
            }
            // A helper built for any other operation type reports "fail" without checking.
            return "fail";
        }

        public void CheckReward()
        {
            switch (_op)
            {
                case IntegralWallOpType.Reward:
                    break;
            }
        }

        public enum IntegralWallOpType
        {
            CheckInstall,
            Reward
        }

        public string Id { get; private set; }
        public string AdvertplaceId { get; private set; }
        public string AdvertId { get; private set; }
        public string PfnName { get; private set; }
        public string PwGold { get; set; }
    }
}
