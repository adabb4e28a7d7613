/*
 * Dispatches transport results to parsing callbacks looked up by command name. Subclasses register
 * name-to-callback pairs from their constructors and set a transport's ParseCommand to one of
 * those names. ProcessResult later runs the matching callback to turn the raw response or
 * exception into a ProcessResult.
 */
using System.Collections.Generic;
using DaltaNia.Services.Core.Common;
using DaltaNia.Services.Core.Transport;

namespace DaltaNia.Services.Core
{
    /// <summary>
    /// 应用程序服务接口抽象.
    /// </summary>
    internal abstract class MService
    {
        /// <summary>
        /// Static, so one table is shared by every MService subclass and instance, and a command
        /// name must be unique across all of them.
        /// </summary>
        protected static readonly Dictionary<string, ParseRequestResultCommand> Commands = new Dictionary<string, ParseRequestResultCommand>();

        public Dictionary<string, string> AdditionalHeaders { get; set; } = new Dictionary<string, string>();

        protected MService()
        {
        }

        /// <summary>
        /// 处理结果.
        /// </summary>
        /// <param name="transport">传输对象实例.</param>
        /// <param name="result">处理结果.</param>
        /// <param name="target">请求结果 / 异常信息.</param>
        public void ProcessResult(MTransport transport, ref ProcessResult result, object target)
        {
            var command = FindCommand(transport.ParseCommand);
            // When no callback is registered for the name, result keeps whatever value the caller
            // passed in.
            if (command != null)
            {
                try
                {
                    result = command(transport, target);
                }
                catch (System.Exception e)
                {
                    // 4105 is 0x1009, which ErrorList lists as the parse error; its table message
                    // is then replaced by the exception's own.
                    result = ErrorHandler.MakeErrorResult(4105);
                    result.ErrorMessage = e.Message;
                    result.InnerException = e;
                }
            }
        }

        /// <summary>
        /// 为特定的服务注册命令.
        /// </summary>
        /// <param name="commandName">命令名称.</param>
        /// <param name="parseCommand">命令回调.</param>
        protected void RegisterCommand(string commandName, ParseRequestResultCommand parseCommand)
        {
            // Dictionary.Add throws ArgumentException if the name is already registered.
            Commands.Add(commandName, parseCommand);
        }

        /// <summary>
        /// 查找指定的命令.
        /// </summary>
        /// <param name="commandName">命令名称.</param>
        /// <returns><c>ParseRequestResultCommand</c>.</returns>
        private ParseRequestResultCommand? FindCommand(string commandName)
        {
            Commands.TryGetValue(commandName, out ParseRequestResultCommand? command);
            return command;
        }
    }
}
