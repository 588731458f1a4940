/*
 * Checks that Mediator delivers a publish to every subscriber before Publish returns, and that it
 * ignores messages nobody subscribed to. Also checks that ModbusMemory filters register names by
 * access level and throws on an unknown name.
 */
using System;
using System.Collections.Generic;
using Manager.Models;
using Manager.Operations;
using Xunit;

namespace Manager.Tests
{
    public class MediatorAndMemoryTests
    {
        [Fact]
        public void PublishReachesEverySubscriberBeforeReturning()
        {
            List<object> _received = new List<object>();
            Mediator.Subscribe("MediatorTestMessage", x => _received.Add(x));
            Mediator.Subscribe("MediatorTestMessage", x => _received.Add(x));

            Mediator.Publish("MediatorTestMessage", "hello");

            // Both callbacks have run by the time Publish returns, and each has added one entry.
            Assert.Equal(new object[] { "hello", "hello" }, _received);
        }

        [Fact]
        public void MessageWithoutSubscribersIsDropped()
        {
            // Passes as long as Publish does not throw.
            Mediator.Publish("NobodyListensToThis", null);
        }

        [Fact]
        public void RegisterNamesFollowTheAccessLevel()
        {
            ModbusMemory _memory = new ModbusMemory();

            // Hardware_Serial_Number and the NULL entry appear for PRODUCTION but not for USER,
            // while Device_Name appears for USER.
            string[] _user = _memory.GetRegisterNamesByAccess(AccessLevels.USER);
            string[] _production = _memory.GetRegisterNamesByAccess(AccessLevels.PRODUCTION);

            Assert.DoesNotContain("Hardware_Serial_Number", _user);
            Assert.DoesNotContain("NULL", _user);
            Assert.Contains("Device_Name", _user);
            Assert.Contains("Hardware_Serial_Number", _production);
            Assert.Contains("NULL", _production);
        }

        [Fact]
        public void UnknownRegisterNameThrows()
        {
            ModbusMemory _memory = new ModbusMemory();

            // Assert.Throws requires the exact type, so both lookups must throw a plain Exception
            // and not a subclass.
            Assert.Throws<Exception>(() => _memory.GetModbusRegisterInfo("No_Such_Register"));
            Assert.Throws<Exception>(() => _memory.GetModbusRegisterValue("No_Such_Register"));
        }
    }
}
