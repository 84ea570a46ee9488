/*
 * Plain holder for a method's class name, base class name, method name and public flag.
 */
namespace Logging
{
    class StackInfo
    {
        public string ClassName { get; set; }
        public string Method { get; set; }
        public string BaseClassName { get; set; }
        public bool IsPublic { get; set; }
    }
}
