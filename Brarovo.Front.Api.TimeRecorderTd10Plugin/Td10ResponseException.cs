/*
 * Declares an internal class with no fields, methods or declared base type.
 */
namespace Brarovo.Front.Api.TimeRecorderTd10Plugin
{
    internal class Td10ResponseException
    {

    }
}
