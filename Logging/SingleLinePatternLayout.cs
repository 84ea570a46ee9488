/*
 * Pattern layout that registers two converter names, so patterns can use %singleline for the
 * escaped message and %source for the method and API names.
 */
using log4net.Layout;
using log4net.Util;

namespace Logging
{
    class SingleLinePatternLayout : PatternLayout
    {
        public SingleLinePatternLayout()
            : base()
        {
            this.AddConverter(new ConverterInfo { Name = "singleline", Type = typeof(SingleLinePatternConverter) });
            this.AddConverter(new ConverterInfo { Name = "source", Type = typeof(SourceInfoConverter) });
        }
    }
}
