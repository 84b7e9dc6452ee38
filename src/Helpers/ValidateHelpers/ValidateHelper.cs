/*
 * Answers yes-or-no questions about values. It checks whether strings, objects or sequences are
 * empty and whether a string fits a number, name, email, phone, password, GUID or JSON shape. It
 * also checks whether a type or instance counts as a framework type, a generic collection or a
 * custom object. Every member is a stateless extension method. The collection and custom-object
 * tests are built from IsEnumerableType and IsSystemObjectType, and the request builder uses them
 * to decide how each property of an outgoing object is written.
 */
using System.Net.Mail;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZALTEREL.Internal.Common.Helpers.ValidateHelpers
{
    public static class ValidateHelper
    {
        public static bool IsNullOrEmpty(this string obj)
        {
            // Whitespace counts as empty because the string is trimmed first, so "   " gives true.
            return obj == null || obj.Trim().Length == 0;
        }

        public static bool IsNullOrEmpty(this object obj)
        {
            // Values typed as object land here, strings included, so "  " is not empty; only null,
            // DBNull and values whose ToString() is empty are.
            return obj == null || obj == DBNull.Value || obj.ToString() == string.Empty;
        }

        public static bool IsNullOrEmpty(this IEnumerable<object> objs)
        {
            return objs == null || !objs.Any();
        }

        public static bool IsValidDecimal(this string str)
        {
            // One or more digits, an optional dot, then optional digits: "12", "12." and "12.5"
            // pass, while ".5" and "-1" fail.
            var regex = new Regex("^\\d+\\.?\\d*$");
            return regex.IsMatch(str);
        }

        public static bool IsValidNumber(this string str)
        {
            // The star allows zero digits, so an empty string passes, while signs and dots fail.
            var regex = new Regex("^[0-9]*$");
            return regex.IsMatch(str);
        }

        public static bool IsValidRegularString(this string str)
        {
            // The first character must be an ASCII letter or digit and no whitespace may follow:
            // "a-b" passes, while "a b" and "-a" fail.
            var regex = new Regex(@"^[a-zA-Z0-9][^\s]*$");
            return regex.IsMatch(str);
        }

        public static bool IsValidUnicodeString(this string str)
        {
            // Allows letters, digits, space, apostrophe and hyphen. The lookahead rejects a
            // leading space, apostrophe or hyphen, any doubled one of those, a space or apostrophe
            // next to a hyphen, and a word wrapped in apostrophes before a space or the end. The
            // lookbehind rejects a trailing space or hyphen.
            var regex = new Regex(@"^(?![\x20\x27\x2D]|.*?[\x20]{2}|.*?[\x27]{2}|.*?[\x2D]{2}|.*?(\x20\x2D|\x2D\x20)|.*?(\x27\x2D|\x2D\x27)|.*?(\x27[\w]+\x27(\x20|$)))[\p{L}\p{N}\x20\x27\x2D]+$(?<![\x20\x2D])");
            return regex.IsMatch(str);
        }

        public static bool IsValidUnicodeName(this string str)
        {
            // Same rules as IsValidUnicodeString, but digits are not allowed and two capitals in a
            // row are rejected: "McDonald" passes, "JOHN" fails.
            var regex = new Regex(@"^(?![\x20\x27\x2D]|.*?[\p{Lu}]{2}|.*?[\x20]{2}|.*?[\x27]{2}|.*?[\x2D]{2}|.*?(\x20\x2D|\x2D\x20)|.*?(\x27\x2D|\x2D\x27)|.*?(\x27[\w]+\x27(\x20|$)))[\p{L}\x20\x27\x2D]+$(?<![\x20\x2D])");
            return regex.IsMatch(str);
        }

        public static bool IsValidEmail(this string email)
        {
            var trimmedEmail = email.Trim();
            if (trimmedEmail.EndsWith('.')) // must not end with '.' 
            {
                return false;
            }

            try
            {
                // MailAddress also accepts display forms such as a name followed by an address in
                // angle brackets. Comparing its Address with the trimmed input rejects those
                // forms, and any parse failure returns false.
                var addr = new MailAddress(email);
                return addr.Address == trimmedEmail;
            }
            catch
            {
                return false;
            }
        }

        public static bool IsValidPhone(this string phone)
        {
            if (phone.IsNullOrEmpty()) return false;

            // An optional plus, a three-digit group optionally in parentheses, then three digits
            // and four to six digits, with optional dash, space or dot separators: "(555)
            // 123-4567" passes.
            var regex = new Regex(@"^[\+]?[(]?[0-9]{3}[)]?[-\s\.]?[0-9]{3}[-\s\.]?[0-9]{4,6}$");
            return regex.IsMatch(phone);
        }

        public static bool IsValidVietnamPhone(this string phone)
        {
            if (phone.IsNullOrEmpty()) return false;

            // A prefix of +84, 0084 or 0, then one of 2, 3, 5, 7, 8 or 9, then eight or nine more
            // digits followed by the end or a non-digit. For example, "0912345678" matches as 0,
            // then 9, then eight digits.
            var regex = new Regex(@"^(?:\+84|0084|0)[235789][0-9]{1,2}[0-9]{7}(?:[^\d]+|$)");
            return regex.IsMatch(phone);
        }

        public static bool IsValidId(this string id)
        {
            return Guid.TryParse(id, out _);
        }

        public static bool IsValidPassword(this string password)
        {
            if (password.IsNullOrEmpty()) return false;

            // At least eight characters with at least one upper-case letter, one lower-case
            // letter, one digit and one of # ? ! @ $ % ^ & * -: "Abcdef1!" passes, "abcdef1!"
            // fails.
            var regex = new Regex(@"^(?=.*?[A-Z])(?=.*?[a-z])(?=.*?[0-9])(?=.*?[#?!@$%^&*-]).{8,}$");
            return regex.IsMatch(password);
        }

        public static bool IsValidJson(this string strInput)
        {
            if (string.IsNullOrWhiteSpace(strInput))
            {
                return false;
            }

            strInput = strInput.Trim();
            // Only objects and arrays count, so bare JSON scalars such as 42 or "text" return
            // false before any parsing.
            if (strInput.StartsWith('{') && strInput.EndsWith('}') ||
                strInput.StartsWith('[') && strInput.EndsWith(']'))
            {
                try
                {
                    JToken.Parse(strInput);
                    return true;
                }
                catch (JsonReaderException)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        public static bool IsSystemObjectType(this Type t)
        {
            // A type with no namespace counts as non-system; otherwise this is a prefix match on
            // System or Microsoft.
            return !t.Namespace.IsNullOrEmpty() && (t.Namespace.StartsWith("Microsoft") || t.Namespace.StartsWith("System"));
        }

        public static bool IsEnumerableType(this Type t)
        {
            // Only generic types count, so string and arrays are not treated as collections even
            // though they are enumerable; List<int> and Dictionary<string,int> are.
            return t.IsGenericType && typeof(System.Collections.IEnumerable).IsAssignableFrom(t);
        }

        public static bool IsEnumerableSystemType(this Type t)
        {
            // A collection is judged by its first generic argument, so Dictionary<string, MyDto>
            // counts as a system collection because of its string key.
            return IsEnumerableType(t) && IsSystemObjectType(t.GetGenericArguments()[0]);
        }

        public static bool IsCustomObjectType(this Type t)
        {
            // int, string, DateTime and int? are not custom, since each is either generic or in a
            // System namespace.
            return !IsEnumerableType(t) && !IsSystemObjectType(t);
        }

        public static bool IsEnumerableCustomObjectType(this Type t)
        {
            return IsEnumerableType(t) && !IsSystemObjectType(t.GetGenericArguments()[0]);
        }

        public static bool IsSystemObject(this object t)
        {
            // The instance overloads call GetType(), so a null receiver throws
            // NullReferenceException.
            return IsSystemObjectType(t.GetType());
        }

        public static bool IsEnumerableSystem(this object t)
        {
            return IsEnumerableType(t.GetType()) && IsSystemObjectType(t.GetType().GetGenericArguments()[0]);
        }

        public static bool IsEnumerable(this object t)
        {
            return IsEnumerableType(t.GetType());
        }

        public static bool IsCustomObject(this object t)
        {
            return IsCustomObjectType(t.GetType());
        }

        public static bool IsEnumerableCustomObject(this object t)
        {
            return IsEnumerableCustomObjectType(t.GetType());
        }
    }
}
