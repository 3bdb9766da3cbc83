/*
 * Integer codes 0 through 11 for the token kinds of a JSON lexer: none, braces, brackets, colon,
 * comma, string, number, true, false and null.
 */
namespace Norvinia.Configuration
{
    public class FxJSON
    {


        /// <summary>
        /// TOKEN_NONE is 0, which is also the default value of an unset int.
        /// </summary>
        public const int TOKEN_NONE			= 0;
        public const int TOKEN_CURLY_OPEN		= 1;
        public const int TOKEN_CURLY_CLOSE	= 2;
        public const int TOKEN_SQUARED_OPEN	= 3;
        public const int TOKEN_SQUARED_CLOSE	= 4;
        public const int TOKEN_COLON			= 5;
        public const int TOKEN_COMMA			= 6;
        public const int TOKEN_STRING			= 7;
        public const int TOKEN_NUMBER		= 8;
        public const int TOKEN_TRUE			= 9;
        public const int TOKEN_FALSE			= 10;
        public const int TOKEN_NULL			= 11;


}
}
