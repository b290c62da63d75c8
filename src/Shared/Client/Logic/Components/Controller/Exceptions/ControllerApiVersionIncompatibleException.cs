/*
 * Version-mismatch exception that also records the range of API versions the controller reported.
 */
using System;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions
{
    public class ControllerApiVersionIncompatibleException : ApiVersionIncompatibleException
    {
        public int MaxVersion { get; }
        public int MinVersion { get; }

        /// <summary>
        /// Copies the minimum and maximum supported versions from errorContract. A null
        /// errorContract makes this constructor throw.
        /// </summary>
        public ControllerApiVersionIncompatibleException(string message, Exception e, ControllerErrorContract errorContract) : base(message, e)
        {
            MaxVersion = errorContract.MaxSupportedVersion;
            MinVersion = errorContract.MinSupportedVersion;
        }
    }
}
