/*
 * Replaces the comms layer for the view model tests. The static constructor subscribes to
 * ModbusCommsTx and LogError once. After that, each message is added to Sent along with the
 * probe's status at that moment, gets its register value from Answers by register name, and marks
 * the probe answered or not depending on Silent. Start must be called at the beginning of each
 * test, because it creates the probe and clears whatever the previous test left. This state and
 * the Mediator subscriptions are static and shared, so parallel test runs are turned off for the
 * whole assembly.
 */
using System.Collections.Generic;
using Manager.Models;
using Manager.Operations;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Manager.Tests
{
    /// <summary>
    /// Stands in for CommsViewModel on "ModbusCommsTx": records each message, marks it answered
    /// and lets a test fill in the registers that the probe would have sent.
    /// </summary>
    static class FakeComms
    {
        /// <summary>
        /// Start sets this, and Receive reads its Status, so a message must not be published before
        /// Start has run.
        /// </summary>
        public static MainProbe Probe;
        public static List<Dictionary<string, object>> Sent = new List<Dictionary<string, object>>();
        public static List<MainProbe.State> StatusWhenSent = new List<MainProbe.State>();
        public static List<Dictionary<string, string>> Errors = new List<Dictionary<string, string>>();
        public static Dictionary<string, object> Answers = new Dictionary<string, object>();
        public static bool Silent;

        static FakeComms()
        {
            Mediator.Subscribe("ModbusCommsTx", Receive);
            Mediator.Subscribe("LogError", x => Errors.Add((Dictionary<string, string>)x));
        }

        public static MainProbe Start(AccessLevels a_access)
        {
            Probe = new MainProbe() { ModbusAddr = 1, Status = MainProbe.State.CONNECTED, Access = a_access };
            Sent.Clear();
            StatusWhenSent.Clear();
            Errors.Clear();
            Answers.Clear();
            Silent = false;
            return Probe;
        }

        private static void Receive(object a_message)
        {
            Dictionary<string, object> _message = (Dictionary<string, object>)a_message;
            Sent.Add(_message);
            StatusWhenSent.Add(Probe.Status);
            // A value is filled in only when the message carries a Register and Answers has an
            // entry under that register's name; any other register is left as it was.
            if (_message.ContainsKey("Register") && Answers.ContainsKey(((ModbusRegister)_message["Register"]).Name))
            {
                ((ModbusRegister)_message["Register"]).Value = Answers[((ModbusRegister)_message["Register"]).Name];
            }
            // Silent makes every message look unanswered: the error becomes NO_RESPONSE and MsgRxd
            // is set to false.
            Probe.ActiveError = Silent ? MainProbe.ErrorCodes.NO_RESPONSE : MainProbe.ErrorCodes.NONE;
            Probe.MsgRxd = !Silent;
        }
    }
}
