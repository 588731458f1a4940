/*
 * Describes the probe's Modbus register map and gives lookups into it. The constructor builds a
 * header at address 0x4000 with a localized name, and a table of registers, each with a name,
 * length, start address, data type and the access level needed to see it. Callers fetch a
 * register's metadata or stored Value by exact name, list every name, or list only the names
 * allowed at a given access level. Three entries share the name "NULL", so a name lookup for it
 * only ever reaches the first of them.
 */
namespace Manager.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Manager.Resources.Languages;

    public class ModbusMemory
    {
        public byte[] password;
        public byte[] header_bin;
        public ModbusHeader? header;
        public ModbusRegister[] registers;
        public ModbusMemory()
        {
            header = new ModbusHeader
            {
                Name = Resources.Languages.Language.Measurements,
                Address = 0x4000,
                Len = 1
            };
            // Entries run in ascending ModbusAddress order, and mostly the next address equals
            // ModbusAddress + Len (40002 + 16 = 40018), so Len is in the same units as the
            // address. The "NULL" entries exactly fill the space between their neighbours: 40054 +
            // 660 = 40714, 41146 + 10 = 41156, 41372 + 2 = 41374. Other gaps are left open, e.g.
            // Firmware_Version ends at 40734 but Device_Name starts at 40990, and
            // Measurement_Interval ends at 41160 while the next entry starts at 41334. Deprecated
            // and Response are set on only some entries; the rest keep ModbusRegister's defaults.
            registers = new ModbusRegister[] {

                //Production
                new ModbusRegister{Name = "Hardware_Manufacture_Password", Len = 2, AccessLevel = AccessLevels.PRODUCTION, ModbusAddress = 40000, Datatype = DataTypes.INT, Deprecated = true},
                new ModbusRegister{Name = "Mainstream_Unique_Identifier", Len = 16, AccessLevel = AccessLevels.PRODUCTION, ModbusAddress = 40002, Datatype = DataTypes.STRING},
                new ModbusRegister{Name = "Hardware_Serial_Number", Len = 16, AccessLevel = AccessLevels.PRODUCTION, ModbusAddress = 40018, Datatype = DataTypes.STRING},
                //User
                new ModbusRegister{Name = "Hardware_Manufacture_Date", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 40034, Datatype = DataTypes.MML},
                new ModbusRegister{Name = "Product_Type", Len = 16, AccessLevel = AccessLevels.USER, ModbusAddress = 40036, Datatype = DataTypes.STRING},
                new ModbusRegister{Name = "Hardware_Version", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 40052, Datatype = DataTypes.MNEMONIC},

                //Admin
                new ModbusRegister{Name = "NULL", Len = 660, AccessLevel = AccessLevels.ADMIN, ModbusAddress = 40054, Datatype = DataTypes.INT},

                //User
                new ModbusRegister{Name = "Unit_Serial_Number", Len = 16, AccessLevel = AccessLevels.USER, ModbusAddress = 40714, Datatype = DataTypes.STRING},
                new ModbusRegister{Name = "Unit_Manufacture_Date", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 40730, Datatype = DataTypes.MML},
                new ModbusRegister{Name = "Firmware_Version", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 40732, Datatype = DataTypes.MNEMONIC},
                new ModbusRegister{Name = "Device_Name", Len = 16, AccessLevel = AccessLevels.USER, ModbusAddress = 40990, Datatype = DataTypes.STRING},
                new ModbusRegister{Name = "Application_Name", Len = 16, AccessLevel = AccessLevels.USER, ModbusAddress = 41006, Datatype = DataTypes.STRING},
                new ModbusRegister{Name = "Device_Locale", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41022, Datatype = DataTypes.INT},
                //Production
                new ModbusRegister{Name = "Fault_Codes", Len = 64, AccessLevel = AccessLevels.PRODUCTION, ModbusAddress = 41064, Datatype = DataTypes.MNEMONIC , Deprecated = true},
                new ModbusRegister{Name = "Fault_Code_Wipe", Len = 2, AccessLevel = AccessLevels.PRODUCTION, ModbusAddress = 41128, Datatype = DataTypes.MNEMONIC , Deprecated = true},
                //User
                new ModbusRegister{Name = "Access_Mode", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41132, Datatype = DataTypes.INT , Deprecated = true},
                new ModbusRegister{Name = "Access_Code", Len = 1, AccessLevel = AccessLevels.USER, ModbusAddress = 41134, Datatype = DataTypes.INT, Deprecated = true},
                //Limited
                new ModbusRegister{Name = "Baud_Rate", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41136, Datatype = DataTypes.INT},
                new ModbusRegister{Name = "Stop_Bits", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41138, Datatype = DataTypes.INT},
                new ModbusRegister{Name = "Data_Bits", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41140, Datatype = DataTypes.INT},
                new ModbusRegister{Name = "Parity", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41142, Datatype = DataTypes.INT},
                new ModbusRegister{Name = "Modbus_Server_Address", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41144, Datatype = DataTypes.INT},
                //Admin
                new ModbusRegister{Name = "NULL", Len = 10, AccessLevel = AccessLevels.ADMIN, ModbusAddress = 41146, Datatype = DataTypes.INT},
                //User
                new ModbusRegister{Name = "Measurement_Time", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41156, Datatype = DataTypes.INT},
                new ModbusRegister{Name = "Measurement_Interval", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41158, Datatype = DataTypes.INT},
                new ModbusRegister{Name = "Bi_Directional_Velocity", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41334, Datatype = DataTypes.INT},
                new ModbusRegister{Name = "Noise_Suppression", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41338, Datatype = DataTypes.INT},
                new ModbusRegister{Name = "MAMS_Cycle_Count", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41340, Datatype = DataTypes.INT},
                new ModbusRegister{Name = "Velocity_Signal_Quality_Cut_off", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41344, Datatype = DataTypes.INT},
                new ModbusRegister{Name = "Velocity_Fail_Holdoff_Count", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41352, Datatype = DataTypes.INT},
                new ModbusRegister{Name = "Velocity_Direction_Reversal", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41354, Datatype = DataTypes.INT},
                new ModbusRegister{Name = "Reboot_Product", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41370, Datatype = DataTypes.INT , Response = false},
                //Admin
                new ModbusRegister{Name = "NULL", Len = 2, AccessLevel = AccessLevels.ADMIN, ModbusAddress = 41372, Datatype = DataTypes.INT},
                //User
                new ModbusRegister{Name = "Measurements_Complete", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41374, Datatype = DataTypes.INT},
                new ModbusRegister{Name = "Velocity_mms", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41376, Datatype = DataTypes.FLOAT},
                new ModbusRegister{Name = "Velocity_cms", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41378, Datatype = DataTypes.FLOAT},
                new ModbusRegister{Name = "Velocity_Ms", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41380, Datatype = DataTypes.FLOAT},
                new ModbusRegister{Name = "Velocity_ins", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41382, Datatype = DataTypes.FLOAT},
                new ModbusRegister{Name = "Velocity_fts", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41384, Datatype = DataTypes.FLOAT},
                new ModbusRegister{Name = "Velocity_ftm", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41386, Datatype = DataTypes.FLOAT},
                new ModbusRegister{Name = "Signal_Quality", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41388, Datatype = DataTypes.FLOAT},
                new ModbusRegister{Name = "Temperature_C", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41390, Datatype = DataTypes.FLOAT},
                new ModbusRegister{Name = "Temperature_F", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41392, Datatype = DataTypes.FLOAT},
                new ModbusRegister{Name = "Voltage", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41394, Datatype = DataTypes.FLOAT},
                new ModbusRegister{Name = "Internal_Temperature", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41406, Datatype = DataTypes.FLOAT, Deprecated = true},
                new ModbusRegister{Name = "Error_Code", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41408, Datatype = DataTypes.INT, Deprecated = true},
                new ModbusRegister{Name = "Error_Reboots", Len = 2, AccessLevel = AccessLevels.USER, ModbusAddress = 41410, Datatype = DataTypes.INT, Deprecated = true}

                };
        }

        /// <summary>
        /// Linear, case-sensitive search that returns the first entry whose Name matches; for
        /// "NULL" that is the 660-long entry at 40054. An unknown name throws a plain Exception
        /// instead of returning null, so callers must pass names from this table.
        /// </summary>
        public ModbusRegister GetModbusRegisterInfo(string a_modbus_reg_name)
        {
            for (int i = 0; i < registers.Length; i++)
            {
                if (registers[i].Name == a_modbus_reg_name)
                {
                    return registers[i];
                }
            }
            throw new Exception("Cannot find register.");
        }

        /// <summary>
        /// Same search and same throw on a miss as GetModbusRegisterInfo, but it returns the
        /// entry's Value typed as dynamic, so each caller's use of the result is bound at run time
        /// against whatever type the entry holds.
        /// </summary>
        public dynamic GetModbusRegisterValue(string a_modbus_reg_name)
        {
            for (int i = 0; i < registers.Length; i++)
            {
                if (registers[i].Name == a_modbus_reg_name)
                {
                    return registers[i].Value;
                }
            }
            throw new Exception("Cannot find register.");
        }

        /// <summary>
        /// Names in table order, including all three "NULL" entries.
        /// </summary>
        public string[] GetRegisterNames()
        {
            return registers.Select(x => x.Name).ToArray();
        }

        /// <summary>
        /// Compares the enum values numerically, so which names come back depends on the numeric
        /// order of the AccessLevels members. Table order is kept, and a level below every entry
        /// gives an empty array.
        /// </summary>
        public string[] GetRegisterNamesByAccess(AccessLevels a_access)
        {
            List<ModbusRegister> temp = new List<ModbusRegister>();
            for (int i = 0; i < registers.Length; i++)
            {
                if (registers[i].AccessLevel <= a_access)
                {
                    temp.Add(registers[i]);
                }
            }
            return temp.Select(x => x.Name).ToArray();
        }

        /// <summary>
        /// Drops trailing zero bytes: FindLastIndex finds the last non-zero byte and Resize keeps
        /// everything up to it, so {0x41,0x42,0,0} becomes {0x41,0x42}. An empty or all-zero array
        /// gives -1, so the result has length 0. Resize allocates a new array when the length
        /// changes, leaving the caller's array as it was, and returns the same array when there is
        /// nothing to trim.
        /// </summary>
        public static byte[] TrimEnd(byte[] array)
        {
            int lastIndex = Array.FindLastIndex(array, b => b != 0);
            Array.Resize(ref array, lastIndex + 1);

            return array;
        }
    }

    /// <summary>
    /// Names a block by Address and Len with an optional payload. Payload is exposed as dynamic but
    /// backed by a byte[] field, so assigning anything other than a byte array or null fails at run
    /// time with a conversion error.
    /// </summary>
    public class ModbusHeader
    {
        private string? _name;
        private int _address;
        private int _len;
        private byte[]? _payload;

        public string Name {
            get => _name;
            set => _name = value;
        }

        public int Address {
            get => _address;
            set => _address = value;
        }

        public int Len {
            get => _len;
            set => _len = value;
        }

        public dynamic? Payload {
            get => _payload;
            set => _payload = value;
        }
    }
}
