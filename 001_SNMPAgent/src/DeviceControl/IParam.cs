/*
 * Contract for a watched device parameter: name, value, warning, error and active flags, and
 * group.
 */
using SNMPAgent.Configuration;

namespace SNMPAgent.DeviceControl
{
    public interface IParam
    {
        bool HasWarning { get; set; }
        bool HasError { get; set; }
        bool Active { get; set; }
        string Name { get; }

        void SetGroup(string group);

        object GetValue();
    }
}
