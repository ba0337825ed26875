/*
 * Keeps per-device state records in the DeviceStateInfor table and in a static in-memory list that
 * the lookups read from. InitAllState fills the list from the table. The lookup methods search
 * copies of that list by device code and state code, and the item-ID variants first resolve the
 * device code through the Item table. UpdateToDB writes one instance to the table, and AddToCache
 * adds it to the list; neither call does the other's work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using DBUtility;

namespace Business.DeviceInfors
{
    public class DeviceStateInfor
    {
        public string DeviceCode { get; set; }

        public string StateCode { get; set; }

        public string StateName { get; set; }

        public string StateValue { get; set; }

        public DeviceStateFrom ValueFrom { get; set; }

        public SyncState IsSync { get; set; }

        public bool CanSetAble { get; set; }

        public string Extend { get; set; }


        /// <summary>
        /// Placeholders 4 to 6 receive the enums as integers and CanSetAble as 1 or 0, and every
        /// value is quoted, so all columns are written as string literals.
        /// </summary>
        private string insertFormat = "Insert into DeviceStateInfor([DeviceCode],[StateCode],[StateName],[StateValue],[ValueFrom],[IsSync],[CanSetAble],[Extend]) values ('{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}');";

        private string updateFormat = "update DeviceStateInfor Set StateValue='{0}', ValueFrom='{1}', IsSync='{2}', CanSetAble='{3}', Extend='{4}' Where DeviceCode='{5}' and StateCode='{6}';";

        /// <summary>
        /// Doubles each single quote so a value can sit inside a quoted SQL literal, e.g. a'b
        /// becomes a''b; null stays null, and String.Format then writes it as an empty literal.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Chooses an insert when no row matches the DeviceCode and StateCode pair, otherwise an
        /// update that leaves StateName unchanged. Returns true only when exactly one row was
        /// affected, so an update that matches several duplicate rows reports false. The in-memory
        /// list is not changed.
        /// </summary>
        public bool UpdateToDB()
        {
            string cmdStr = "Select Count(*) From DeviceStateInfor Where StateCode='" + EscapeSql(this.StateCode) + "' and DeviceCode='" + EscapeSql(this.DeviceCode) + "'";
            int recordCnt = Convert.ToInt32(DbHelperSQL.GetSingle(cmdStr));
            if (recordCnt == 0)
            {
                cmdStr = String.Format(this.insertFormat, EscapeSql(this.DeviceCode), EscapeSql(this.StateCode), EscapeSql(this.StateName), EscapeSql(this.StateValue),
                    (int)this.ValueFrom, (int)this.IsSync, this.CanSetAble ? 1 : 0, EscapeSql(this.Extend));
            }
            else
            {
                cmdStr = String.Format(this.updateFormat, EscapeSql(this.StateValue), (int)this.ValueFrom, (int)this.IsSync,
                    this.CanSetAble ? 1 : 0, EscapeSql(this.Extend), EscapeSql(this.DeviceCode), EscapeSql(this.StateCode));
            }
            if (DbHelperSQL.ExecuteSql(cmdStr) == 1)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private static object LockObj = new object();
        private static List<DeviceStateInfor> _AllStateInfor = new List<DeviceStateInfor>();

        /// <summary>
        /// Each get copies the list under the lock, so callers can enumerate it without holding the
        /// lock. Adding to or removing from the copy does not reach the cache, but the elements are
        /// the same objects, so changing their properties does.
        /// </summary>
        public static List<DeviceStateInfor> AllDeviceState
        {
            get
            {
                lock (LockObj)
                {
                    //返回副本：遍历时不受其他线程加入缓存的影响
                    return new List<DeviceStateInfor>(_AllStateInfor);
                }
            }
        }

        /// <summary>
        /// Appends every row to the cache without clearing it first, so a second call adds a second
        /// copy of each state. CanSetAble is true only for the stored value 1, and an empty table
        /// leaves the cache unchanged.
        /// </summary>
        public static void InitAllState()
        {
            DataSet ds = DbHelperSQL.Query("Select [DeviceCode],[StateCode],[StateName],[StateValue],[ValueFrom],[IsSync],[CanSetAble],[Extend] From DeviceStateInfor");
            if (ds != null && ds.Tables != null && ds.Tables.Count == 1 && ds.Tables[0].Rows.Count > 0)
            {
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    DeviceStateInfor infor = new DeviceStateInfor();
                    infor.DeviceCode = ds.Tables[0].Rows[i]["DeviceCode"].ToString();
                    infor.StateCode = ds.Tables[0].Rows[i]["StateCode"].ToString();
                    infor.StateName = ds.Tables[0].Rows[i]["StateName"].ToString();
                    infor.StateValue = ds.Tables[0].Rows[i]["StateValue"].ToString();
                    infor.ValueFrom = (DeviceStateFrom)Convert.ToInt32(ds.Tables[0].Rows[i]["ValueFrom"]);
                    infor.IsSync = (SyncState)Convert.ToInt32(ds.Tables[0].Rows[i]["IsSync"]);
                    infor.CanSetAble = Convert.ToInt32(ds.Tables[0].Rows[i]["CanSetAble"]) == 1;
                    infor.Extend = ds.Tables[0].Rows[i]["Extend"].ToString();
                    lock (LockObj)
                    {
                        _AllStateInfor.Add(infor);
                    }
                }
            }
        }

        /// <summary>
        /// SingleOrDefault returns null when no state matches and throws when the cache holds more
        /// than one match, as a repeated InitAllState or AddToCache can cause.
        /// </summary>
        public static DeviceStateInfor GetDeviceStateByCode(string deviceCode, string stateCode)
        {
            return AllDeviceState.SingleOrDefault(x => x.DeviceCode == deviceCode && x.StateCode == stateCode);
        }

        /// <summary>
        /// Any exception is caught and returned as null. This includes an item ID with no row,
        /// whose null result fails on ToString, and duplicate cached states.
        /// </summary>
        public static DeviceStateInfor GetDeviceStateByItemID(int itemID,string stateCode)
        {
            try
            {
                string deviceCode = DbHelperSQL.GetSingle("Select Item_GCode From Item Where Item_ID=" + itemID).ToString();
                return AllDeviceState.SingleOrDefault(x => x.DeviceCode == deviceCode && x.StateCode == stateCode);
            }
            catch
            {
                return null;
            }
        }

        public static List<DeviceStateInfor> GetAllStateByDeviceCode(string deviceCode)
        {
            return AllDeviceState.Where(x => x.DeviceCode == deviceCode).ToList();
        }
        
        /// <summary>
        /// Resolves the device code the same way as GetDeviceStateByItemID, but on any exception it
        /// returns an empty list rather than null.
        /// </summary>
        public static List<DeviceStateInfor> GetAllStateByDeviceItemID(int itemID)
        {
            try
            {
                string deviceCode = DbHelperSQL.GetSingle("Select Item_GCode From Item Where Item_ID=" + itemID).ToString();
                return AllDeviceState.Where(x => x.DeviceCode == deviceCode).ToList();
            }
            catch
            {
                return new List<DeviceStateInfor>();
            }
        }
        /// <summary>
        /// Adds this instance without checking for an entry with the same codes and without writing
        /// to the database.
        /// </summary>
        public void AddToCache()
        {
            lock (LockObj)
            {
                DeviceStateInfor._AllStateInfor.Add(this);
            }
        }





    }
}
