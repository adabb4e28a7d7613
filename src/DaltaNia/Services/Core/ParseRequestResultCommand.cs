/*
 * Delegate signature that takes an MTransport and a target object and returns a ProcessResult.
 */
namespace DaltaNia.Services.Core
{
    using DaltaNia.Services.Core.Common;
    using DaltaNia.Services.Core.Transport;

    internal delegate ProcessResult ParseRequestResultCommand(MTransport transport, object target);
}
