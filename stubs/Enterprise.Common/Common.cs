// Replacement of the maker's framework (Enterprise.Common): guards, exception handling and small helpers,
// written from what the custom actions call. See the README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Threading;

namespace Enterprise.Common
{
    using Enterprise.Common.Logging;

    /// <summary>
    /// Receives the installation progress; the setup bootstrapper publishes it as a WCF service.
    /// </summary>
    [ServiceContract]
    public interface IInstallationProgressConsumer
    {
        [OperationContract]
        void LogMessage(string message, EventSeverity severity);

        [OperationContract]
        bool IsInstallationInterrupted();
    }

    public static class Guard
    {
        public static void CheckTrue(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }

        public static T GetNotNull<T>(T value, string name) where T : class
        {
            CheckNotNull(value, name);
            return value;
        }

        public static void CheckNotEmpty(string value, string name)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException("The value must not be empty.", name);
            }
        }

        public static void CheckNotNull<T>(T value, string name) where T : class
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        public static void CheckFalse<TException>(bool condition, Func<TException> exceptionFactory) where TException : Exception
        {
            if (condition)
            {
                throw exceptionFactory();
            }
        }
    }

    public static class AdvancedGuard
    {
        /// <summary>
        /// Checks every property of <paramref name="values"/> (usually an anonymous object) and names the first
        /// one that is null.
        /// </summary>
        public static void CheckValuesNotNull<T>(T values) where T : class
        {
            Guard.CheckNotNull(values, nameof(values));
            foreach (var property in typeof(T).GetProperties())
            {
                Guard.CheckNotNull(property.GetValue(values), property.Name);
            }
        }
    }

    public static class ExceptionHandling
    {
        private const int SharingViolation = 32;
        private const int LockViolation = 33;

        public static void CriticalExceptionSafeHandle(Action action, Action<Exception> exceptionHandler)
        {
            CriticalExceptionSafeHandle(
                () =>
                {
                    action();
                    return 0;
                },
                exception =>
                {
                    exceptionHandler(exception);
                    return 0;
                });
        }

        /// <summary>
        /// Hands every exception to the handler except the critical ones, which leave the process in no state to
        /// go on.
        /// </summary>
        public static T CriticalExceptionSafeHandle<T>(Func<T> action, Func<Exception, T> exceptionHandler)
        {
            try
            {
                return action();
            }
            catch (Exception exception) when (!IsCritical(exception))
            {
                return exceptionHandler(exception);
            }
        }

        /// <summary>
        /// Hands an IOException that reports a sharing or lock violation to the handler; other errors pass.
        /// </summary>
        public static void SafeHandleFileBlockedError(Action action, Action<IOException> fileBlockedHandler)
        {
            try
            {
                action();
            }
            catch (IOException exception) when (IsFileBlocked(exception))
            {
                fileBlockedHandler(exception);
            }
        }

        public static void IgnoreFileBlockedError(Action action)
        {
            SafeHandleFileBlockedError(action, exception => { });
        }

        private static bool IsCritical(Exception exception)
        {
            return exception is OutOfMemoryException || exception is StackOverflowException || exception is ThreadAbortException;
        }

        private static bool IsFileBlocked(IOException exception)
        {
            var error = exception.HResult & 0xFFFF;
            return error == SharingViolation || error == LockViolation;
        }
    }

    public static class Actions
    {
        public static void DoNothing()
        {
        }
    }

    /// <summary>
    /// An error whose message is meant for the user as it is.
    /// </summary>
    public class HumanReadableException : Exception
    {
        public HumanReadableException(string message)
            : base(message)
        {
        }
    }

    public class InvalidEnumValueException : Exception
    {
        public InvalidEnumValueException(Enum value)
            : base($"Unexpected value {value} of {value.GetType().Name}.")
        {
        }
    }

    /// <summary>
    /// The account a connection is made as; empty credentials mean the current account.
    /// </summary>
    public class Credentials
    {
        private Credentials(NetworkCredential networkCredential)
        {
            NetworkCredential = networkCredential;
        }

        public NetworkCredential NetworkCredential { get; }

        public bool IsEmpty
        {
            get { return string.IsNullOrEmpty(NetworkCredential.UserName); }
        }

        public static Credentials CreateEmptyCredentials()
        {
            return new Credentials(new NetworkCredential());
        }

        public static Credentials CreateCredentialsForDatabaseMaintenance(NetworkCredential networkCredential)
        {
            return new Credentials(networkCredential);
        }

        public static Credentials CreateSqlAccessCredentials(NetworkCredential networkCredential)
        {
            return new Credentials(networkCredential);
        }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class NullIsOkAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class NullIsOkForMembersAttribute : Attribute
    {
    }

    public static class StringCollectionExtensions
    {
        public static bool Contains(this IEnumerable<string> source, string value, StringComparison comparisonType)
        {
            return source.Any(item => string.Equals(item, value, comparisonType));
        }
    }

    public static class StringExtensions
    {
        public static bool IsNullOrWhiteSpace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        public static bool IsNotBlank(this string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }

        public static bool EqualsIgnoreCase(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }
    }
}

namespace Enterprise.Common.Aop
{
    using System;

    /// <summary>
    /// Marks a parameter that must be neither null nor empty.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class NotEmptyAttribute : Attribute
    {
    }

    /// <summary>
    /// Creates the objects of a configuration; handed to the providers of default subsets.
    /// </summary>
    public interface IObjectCreator
    {
    }
}
