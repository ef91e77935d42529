using System;

namespace Brabefen.Cloud.Core.Server.Interfaces.Utilities
{
    /// <summary>
    /// Argument checks shared by the cloud core; each throws the matching ArgumentException.
    /// </summary>
    public static class Guard
    {
        public static void ArgumentNotNull(object argumentValue, string argumentName)
        {
            if (argumentValue == null) throw new ArgumentNullException(argumentName);
        }

        public static void ArgumentNotNullOrEmptyString(string argumentValue, string argumentName)
        {
            ArgumentNotNull(argumentValue, argumentName);
            if (argumentValue.Length == 0) throw new ArgumentException("The value can not be an empty string.", argumentName);
        }

        public static void ArgumentNotDefaultValue<T>(T argumentValue, string argumentName) where T : struct
        {
            if (argumentValue.Equals(default(T))) throw new ArgumentException("The value can not be the default value.", argumentName);
        }

        public static void ArgumentNotNegativeValue(long argumentValue, string argumentName)
        {
            if (argumentValue < 0) throw new ArgumentOutOfRangeException(argumentName, argumentValue, "The value can not be negative.");
        }

        public static void ArgumentNotZeroOrNegativeValue(long argumentValue, string argumentName)
        {
            if (argumentValue <= 0) throw new ArgumentOutOfRangeException(argumentName, argumentValue, "The value must be greater than zero.");
        }

        public static void ArgumentNotNegativeValue(TimeSpan argumentValue, string argumentName)
        {
            if (argumentValue < TimeSpan.Zero) throw new ArgumentOutOfRangeException(argumentName, argumentValue, "The value can not be negative.");
        }

        public static void ArgumentNotZeroOrNegativeValue(TimeSpan argumentValue, string argumentName)
        {
            if (argumentValue <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(argumentName, argumentValue, "The value must be greater than zero.");
        }

        public static void ArgumentNotGreaterThan(double argumentValue, double ceilingValue, string argumentName)
        {
            if (argumentValue > ceilingValue) throw new ArgumentOutOfRangeException(argumentName, argumentValue, $"The value can not be greater than {ceilingValue}.");
        }

        public static void ArgumentNotInFuture(DateTime argumentValue, string argumentName)
        {
            if (argumentValue.ToUniversalTime() > DateTime.UtcNow) throw new ArgumentOutOfRangeException(argumentName, argumentValue, "The value can not be in the future.");
        }

        public static void ArgumentNotInFuture(DateTimeOffset argumentValue, string argumentName)
        {
            if (argumentValue > DateTimeOffset.UtcNow) throw new ArgumentOutOfRangeException(argumentName, argumentValue, "The value can not be in the future.");
        }

        public static void TypeIsAssignableFromType(Type assignee, Type providedType, string argumentName)
        {
            if (!providedType.IsAssignableFrom(assignee))
                throw new ArgumentException($"The type {assignee} can not be assigned to {providedType}.", argumentName);
        }
    }
}
