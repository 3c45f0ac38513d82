/*
 * Reports that the controller rejected this client's API version. It keeps the underlying
 * exception as InnerException and any parsed error body in Error, which may be null.
 */
using System;
using Shared.Client.Logic.Components.Controller.Contracts.Error;

namespace Shared.Client.Logic.Components.Controller.Exceptions
{
    public class ControllerApiVersionIncompatibleException(string message, Exception inner, NotAcceptableRestErrorContract? error)
        : Exception(message, inner)
    {
        public NotAcceptableRestErrorContract? Error { get; } = error;
    }
}
