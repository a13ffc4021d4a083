/*
 * Scans for Modbus devices behind a UWP bridge, either over TCP or over RTU. The TCP scan walks IP
 * and unit addresses with a TCPAddressLooper, and the RTU scan walks an inclusive range of slave
 * addresses. Each step serializes a status object into a QueryCallback and passes it to the
 * ModbusConnectPayload delegate. The scan then stores the bridge, the found devices and a
 * connection record. The scan checks the AbortModbusConnect_UwpBridge and
 * DoneModbusConnect_UwpBridge flags on every pass, and ModbusConnectUwpBridge_Abort and
 * ModbusConnectUwpBridge_Done set them. SwitchToDevice later points the current ConnectionData at
 * one stored device.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using JALREREN.Electron.Wrapper.Database;
using JALREREN.Electron.Wrapper.JsonClassSupport;
using JALREREN.Electron.Wrapper.ModbusConnection;

namespace JALREREN.Electron.Wrapper.Manager
{
	public partial class Modbus
	{
		/// <summary>
		/// Runs a full scan for the TCP or RTU request in parsedJson. foundDevices is a running
		/// count shared by reference with FoundModbusDevice, and a device counts as new when that
		/// count rises above FoundDevice. The abort and bridge-error paths return early, so they
		/// skip storing devices and closing the connection data at the end.
		/// </summary>
		internal void ModbusConnectUwpBridge(ref int foundDevices, bool isTcpConnection, JObject parsedJson)
		{
			QueryCallback queryCallback = new QueryCallback();
			// Clears both flags so that a leftover Abort or Done from an earlier run does not stop
			// this scan on its first pass.
			this.AbortModbusConnect_UwpBridge = false;
			this.DoneModbusConnect_UwpBridge = false;
			List<JALREREN.Electron.Wrapper.Database.Device> devices = new List<JALREREN.Electron.Wrapper.Database.Device>();
			JALREREN.Electron.Wrapper.Database.Connection connection = new JALREREN.Electron.Wrapper.Database.Connection();
			// Stays null unless StoreBridge succeeds, and is then copied into every stored
			// device's BridgeID.
			int? bridgeId = null;
			// Pairs each in-memory ConnectedDevice with its pending database row, so the row ID
			// can be copied back after insertion.
			List<KeyValuePair<ConnectedDevice, JALREREN.Electron.Wrapper.Database.Device>> deviceLinks = new List<KeyValuePair<ConnectedDevice, JALREREN.Electron.Wrapper.Database.Device>>();
			if (isTcpConnection)
			{
				ModbusConnectUwpBridgeTCP modbusConnectUwpBridgeTCP = parsedJson.ToObject<ModbusConnectUwpBridgeTCP>();
				ModbusConnectStatusTCP modbusConnectStatusTCP = new ModbusConnectStatusTCP
				{
					Status = ModbusConnectStatusEnum.Initializing,
					Progress = 0,
					FoundedDevices = this.FoundDevice,
					Port = modbusConnectUwpBridgeTCP.ipPort
				};
				TCPAddressLooper tcpAddressLooper = new TCPAddressLooper(modbusConnectUwpBridgeTCP.port, modbusConnectUwpBridgeTCP.portTo, modbusConnectUwpBridgeTCP.min_address, modbusConnectUwpBridgeTCP.max_address);
				// Advances the looper to its first position before AddressMin, IpMin and IpMax are
				// read; the loop below ends when GetLoopingIpAddress returns null or empty.
				tcpAddressLooper.GetNext();
				modbusConnectStatusTCP.Address = tcpAddressLooper.AddressMin;
				modbusConnectStatusTCP.MaxIpAddress = tcpAddressLooper.IpMax.ToString();
				modbusConnectStatusTCP.MinIpAddress = tcpAddressLooper.IpMin.ToString();
				queryCallback.Success = JsonConvert.SerializeObject(modbusConnectStatusTCP);
				// The property is copied into a local so that the null check and the dynamic
				// Invoke use the same value, even if Abort sets the property to null in between.
				object modbusConnectPayload = this.ModbusConnectPayload;
				if (modbusConnectPayload != null)
				{
					((dynamic)modbusConnectPayload).Invoke(queryCallback);
				}
				ConnectionUWPBridgeTCP connectionUWPBridgeTCP;
				// Reuses a bridge TCP link that is already open; otherwise it opens one with the
				// bridge IP, the user port and the password.
				if (this.ConnectionData is ConnectionUWPBridgeTCP)
				{
					connectionUWPBridgeTCP = (this.ConnectionData as ConnectionUWPBridgeTCP);
				}
				else
				{
					connectionUWPBridgeTCP = new ConnectionUWPBridgeTCP(modbusConnectUwpBridgeTCP.bridgeDevice.IpAddress, (uint)modbusConnectUwpBridgeTCP.uwpUserPort, modbusConnectUwpBridgeTCP.password);
				}
				modbusConnectStatusTCP.Status = ModbusConnectStatusEnum.Scanning;
				while (!string.IsNullOrEmpty(tcpAddressLooper.GetLoopingIpAddress()))
				{
					// Gateways are probed at each looping unit address, and other targets always
					// at 255. SwitchToNewDevice still receives the looping address either way.
					modbusConnectUwpBridgeTCP.address = (modbusConnectUwpBridgeTCP.isGateway ? tcpAddressLooper.GetLoopingAddress() : 255);
					// An abort destroys the link, clears the flag and returns at once, with no
					// final status, no deletion and no saving.
					if (this.AbortModbusConnect_UwpBridge)
					{
						if (connectionUWPBridgeTCP != null)
						{
							connectionUWPBridgeTCP.DestroyConnection();
						}
						this.AbortModbusConnect_UwpBridge = false;
						return;
					}
					// Done only leaves the loop, so the devices found so far are still stored
					// below.
					if (this.DoneModbusConnect_UwpBridge)
					{
						break;
					}
					CreateConnectionState connectState = connectionUWPBridgeTCP.SwitchToNewDevice(tcpAddressLooper.GetLoopingIpAddress(), modbusConnectUwpBridgeTCP.ipPort, tcpAddressLooper.GetLoopingAddress(), tcpAddressLooper.GetLoopingAddress(), "@", 0, modbusConnectUwpBridgeTCP.timeout);
					// Only Unauthorized, Unavailable and BridgeBusy end the scan; any other non-OK
					// state falls through to the progress report and moves to the next address.
					if (connectState != CreateConnectionState.OK)
					{
						switch (connectState)
						{
						case CreateConnectionState.Unauthorized:
						case CreateConnectionState.Unavailable:
						case CreateConnectionState.BridgeBusy:
							modbusConnectStatusTCP.Progress = (int)tcpAddressLooper.LoopProgress();
							switch (connectState)
							{
							case CreateConnectionState.Unauthorized:
								modbusConnectStatusTCP.Status = ModbusConnectStatusEnum.Unauthorized;
								break;
							case CreateConnectionState.Unavailable:
								modbusConnectStatusTCP.Status = ModbusConnectStatusEnum.Unavailable;
								break;
							case CreateConnectionState.BridgeBusy:
								modbusConnectStatusTCP.Status = ModbusConnectStatusEnum.BridgeBusy;
								break;
							}
							queryCallback.Success = JsonConvert.SerializeObject(modbusConnectStatusTCP);
							modbusConnectPayload = this.ModbusConnectPayload;
							if (modbusConnectPayload != null)
							{
								((dynamic)modbusConnectPayload).Invoke(queryCallback);
							}
							// Returns without storing anything, so the last status the caller sees
							// is the bridge error.
							return;
						}
					}
					else
					{
						// Syncs FoundDevice to the running count before the probe, so the
						// comparison after the probe shows whether this address added a device.
						this.FoundDevice = foundDevices;
						this.WaitForResource();
						this.ConnectionData = connectionUWPBridgeTCP;
						// Probes the address chosen above with the looping IP; this call may raise
						// foundDevices through the ref parameter.
						this.FoundModbusDevice(modbusConnectUwpBridgeTCP.address, 11, 1, Constants.Endianness.ENDIANNESS_DONTCARE, ref foundDevices, true, tcpAddressLooper.GetLoopingIpAddress(), false);
						if (this.FoundDevice < foundDevices)
						{
							devices.Add(new JALREREN.Electron.Wrapper.Database.Device
							{
								DeviceTypeID = DeviceTypeIDEnum.Bridged_UWP_Device,
								BridgeID = modbusConnectUwpBridgeTCP.bridgeDevice.ID,
								Address = tcpAddressLooper.GetLoopingAddress(),
								Port = tcpAddressLooper.GetLoopingIpAddress(),
								Speed = modbusConnectUwpBridgeTCP.ipPort,
								Parity = null,
								StopBits = null,
								Timeout = modbusConnectUwpBridgeTCP.timeout
							});
							// Takes the last entry of ConDevice.ConnectedDevices as the device
							// that was just found, and links it to the row that was just built.
							deviceLinks.Add(new KeyValuePair<ConnectedDevice, JALREREN.Electron.Wrapper.Database.Device>(this.ConDevice.ConnectedDevices.Last<ConnectedDevice>(), devices.Last<JALREREN.Electron.Wrapper.Database.Device>()));
						}
						// Brings FoundDevice level with the count again, which keeps the check
						// above correct for the next address.
						this.FoundDevice = foundDevices;
					}
					modbusConnectStatusTCP.CurrentIpAddress = tcpAddressLooper.GetLoopingIpAddress();
					modbusConnectStatusTCP.Address = tcpAddressLooper.GetLoopingAddress();
					modbusConnectStatusTCP.FoundedDevices = this.FoundDevice;
					modbusConnectStatusTCP.Progress = (int)tcpAddressLooper.LoopProgress();
					queryCallback.Success = JsonConvert.SerializeObject(modbusConnectStatusTCP);
					modbusConnectPayload = this.ModbusConnectPayload;
					if (modbusConnectPayload != null)
					{
						((dynamic)modbusConnectPayload).Invoke(queryCallback);
					}
					tcpAddressLooper.GetNext();
				}
				// When the bridge is stored, every device row already kept for that bridge is
				// deleted before the new rows are inserted. The deletion runs even when this scan
				// found nothing.
				if (modbusConnectUwpBridgeTCP.bridgeDevice.StoreBridge())
				{
					bridgeId = modbusConnectUwpBridgeTCP.bridgeDevice.ID;
					if (bridgeId.HasValue && bridgeId.Value > 0)
					{
						JALREREN.Electron.Wrapper.Database.Device.DeleteByBridgeConnection(bridgeId.Value);
					}
				}
				// The record stores the bridge IP as its Port and zeroes the serial fields,
				// because the per-device settings live in the device rows.
				connection.ShowInRecents = true;
				connection.IsAuto = false;
				connection.IsFav = false;
				connection.IsSuccessful = (this.FoundDevice > 0);
				connection.Port = modbusConnectUwpBridgeTCP.bridgeDevice.IpAddress;
				connection.Timeout = 0;
				connection.Speed = 0;
				connection.Parity = "";
				connection.StopBits = 0;
				connection.MinAddr = 0;
				connection.MaxAddr = 0;
				connection.ConnectionName = null;
				connection.ConnectionTypeID = ConnectionTypeEnum.UWP_Bridge;
				connection.DevicesCount = this.FoundDevice;
				// The password is blanked on the request object before that object becomes the
				// stored preset.
				modbusConnectUwpBridgeTCP.password = "";
				connection.Preset = modbusConnectUwpBridgeTCP;
				// A record is saved only when at least one device was found; otherwise the ID of
				// the unsaved record is what goes out as ConnectionId.
				if (this.FoundDevice > 0)
				{
					connection.SaveConnection();
				}
				// The final TCP progress comes from the looper, while the RTU branch reports a
				// fixed 100.
				modbusConnectStatusTCP.Progress = (int)tcpAddressLooper.LoopProgress();
				modbusConnectStatusTCP.Status = ModbusConnectStatusEnum.ScanCompleted;
				modbusConnectStatusTCP.ConnectionId = connection.ID;
				queryCallback.Success = JsonConvert.SerializeObject(modbusConnectStatusTCP);
				modbusConnectPayload = this.ModbusConnectPayload;
				if (modbusConnectPayload != null)
				{
					((dynamic)modbusConnectPayload).Invoke(queryCallback);
				}
			}
			else
			{
				ModbusConnectUwpBridgeRTU modbusConnectUwpBridgeRTU = parsedJson.ToObject<ModbusConnectUwpBridgeRTU>();
				ModbusConnectStatusRTU modbusConnectStatusRTU = new ModbusConnectStatusRTU
				{
					Status = ModbusConnectStatusEnum.Initializing,
					Progress = 0,
					FoundedDevices = this.FoundDevice,
					Address = Math.Min(modbusConnectUwpBridgeRTU.min_address, modbusConnectUwpBridgeRTU.max_address),
					Port = modbusConnectUwpBridgeRTU.port,
					BaudRate = modbusConnectUwpBridgeRTU.baud_rate,
					Parity = modbusConnectUwpBridgeRTU.parity,
					StopBits = modbusConnectUwpBridgeRTU.stop_bits
				};
				// Orders the bounds so that a reversed range still scans. For example, min 10 and
				// max 3 scan slaves 3 through 10, both inclusive.
				int minAddress = Math.Min(modbusConnectUwpBridgeRTU.min_address, modbusConnectUwpBridgeRTU.max_address);
				int maxAddress = Math.Max(modbusConnectUwpBridgeRTU.min_address, modbusConnectUwpBridgeRTU.max_address);
				int address = minAddress;
				modbusConnectStatusRTU.Address = address;
				queryCallback.Success = JsonConvert.SerializeObject(modbusConnectStatusRTU);
				object modbusConnectPayload = this.ModbusConnectPayload;
				if (modbusConnectPayload != null)
				{
					((dynamic)modbusConnectPayload).Invoke(queryCallback);
				}
				// Reuses an open bridge RTU link, or opens one with the bridge IP, the user port
				// and the password.
				ConnectionUWPBridgeRTU connectionUWPBridgeRTU;
				if (this.ConnectionData is ConnectionUWPBridgeRTU)
				{
					connectionUWPBridgeRTU = (this.ConnectionData as ConnectionUWPBridgeRTU);
				}
				else
				{
					connectionUWPBridgeRTU = new ConnectionUWPBridgeRTU(modbusConnectUwpBridgeRTU.bridgeDevice.IpAddress, (uint)modbusConnectUwpBridgeRTU.uwpUserPort, modbusConnectUwpBridgeRTU.password);
				}
				modbusConnectStatusRTU.Status = ModbusConnectStatusEnum.Scanning;
				while (address <= maxAddress)
				{
					if (this.AbortModbusConnect_UwpBridge)
					{
						if (connectionUWPBridgeRTU != null)
						{
							connectionUWPBridgeRTU.DestroyConnection();
						}
						this.AbortModbusConnect_UwpBridge = false;
						return;
					}
					if (this.DoneModbusConnect_UwpBridge)
					{
						break;
					}
					// Passes the same address twice, along with the serial port, baud rate,
					// parity, stop bits and timeout from the request.
					CreateConnectionState connectState = connectionUWPBridgeRTU.SwitchToNewDevice(modbusConnectUwpBridgeRTU.port, modbusConnectUwpBridgeRTU.baud_rate, address, address, modbusConnectUwpBridgeRTU.parity, modbusConnectUwpBridgeRTU.stop_bits, modbusConnectUwpBridgeRTU.timeout);
					if (connectState != CreateConnectionState.OK)
					{
						switch (connectState)
						{
						case CreateConnectionState.Unauthorized:
						case CreateConnectionState.Unavailable:
						case CreateConnectionState.BridgeBusy:
							// The progress value is taken at the address that failed, and then the
							// scan ends with the bridge error status.
							modbusConnectStatusRTU.Progress = (int)Utils.GetProgress(maxAddress, minAddress, address);
							switch (connectState)
							{
							case CreateConnectionState.Unauthorized:
								modbusConnectStatusRTU.Status = ModbusConnectStatusEnum.Unauthorized;
								break;
							case CreateConnectionState.Unavailable:
								modbusConnectStatusRTU.Status = ModbusConnectStatusEnum.Unavailable;
								break;
							case CreateConnectionState.BridgeBusy:
								modbusConnectStatusRTU.Status = ModbusConnectStatusEnum.BridgeBusy;
								break;
							}
							queryCallback.Success = JsonConvert.SerializeObject(modbusConnectStatusRTU);
							modbusConnectPayload = this.ModbusConnectPayload;
							if (modbusConnectPayload != null)
							{
								((dynamic)modbusConnectPayload).Invoke(queryCallback);
							}
							return;
						}
					}
					else
					{
						this.FoundDevice = foundDevices;
						this.WaitForResource();
						this.ConnectionData = connectionUWPBridgeRTU;
						// Writes this slave's serial settings into the bridge registers before the
						// probe. The boolean result is not checked here.
						this.ModbusWriteUwpRtuParameters(address, modbusConnectUwpBridgeRTU.baud_rate, modbusConnectUwpBridgeRTU.parity, modbusConnectUwpBridgeRTU.stop_bits, modbusConnectUwpBridgeRTU.timeout, modbusConnectUwpBridgeRTU.port);
						// Probes the link's RTU_ADDRESS_METER_COMMUNICATION rather than the loop
						// address, with no IP and a final flag of true.
						this.FoundModbusDevice(connectionUWPBridgeRTU.RTU_ADDRESS_METER_COMMUNICATION, 11, 1, Constants.Endianness.ENDIANNESS_DONTCARE, ref foundDevices, true, null, true);
						if (this.FoundDevice < foundDevices)
						{
							devices.Add(new JALREREN.Electron.Wrapper.Database.Device
							{
								DeviceTypeID = DeviceTypeIDEnum.Bridged_UWP_Device,
								BridgeID = modbusConnectUwpBridgeRTU.bridgeDevice.ID,
								Address = address,
								Port = modbusConnectUwpBridgeRTU.port,
								Speed = modbusConnectUwpBridgeRTU.baud_rate,
								Parity = modbusConnectUwpBridgeRTU.parity,
								StopBits = modbusConnectUwpBridgeRTU.stop_bits,
								Timeout = modbusConnectUwpBridgeRTU.timeout
							});
							deviceLinks.Add(new KeyValuePair<ConnectedDevice, JALREREN.Electron.Wrapper.Database.Device>(this.ConDevice.ConnectedDevices.Last<ConnectedDevice>(), devices.Last<JALREREN.Electron.Wrapper.Database.Device>()));
						}
						this.FoundDevice = foundDevices;
					}
					modbusConnectStatusRTU.Address = address;
					modbusConnectStatusRTU.FoundedDevices = this.FoundDevice;
					modbusConnectStatusRTU.Progress = (int)Utils.GetProgress(maxAddress, minAddress, address);
					queryCallback.Success = JsonConvert.SerializeObject(modbusConnectStatusRTU);
					modbusConnectPayload = this.ModbusConnectPayload;
					if (modbusConnectPayload != null)
					{
						((dynamic)modbusConnectPayload).Invoke(queryCallback);
					}
					// The loop is inclusive of maxAddress, so a range of 1 to 1 makes exactly one
					// probe.
					address++;
				}
				if (modbusConnectUwpBridgeRTU.bridgeDevice.StoreBridge())
				{
					bridgeId = modbusConnectUwpBridgeRTU.bridgeDevice.ID;
					if (bridgeId.HasValue && bridgeId.Value > 0)
					{
						JALREREN.Electron.Wrapper.Database.Device.DeleteByBridgeConnection(bridgeId.Value);
					}
				}
				connection.ShowInRecents = true;
				connection.IsAuto = false;
				connection.IsFav = false;
				connection.IsSuccessful = (this.FoundDevice > 0);
				connection.Port = modbusConnectUwpBridgeRTU.bridgeDevice.IpAddress;
				connection.Timeout = 0;
				connection.Speed = 0;
				connection.Parity = "";
				connection.StopBits = 0;
				connection.MinAddr = 0;
				connection.MaxAddr = 0;
				connection.ConnectionName = null;
				connection.ConnectionTypeID = ConnectionTypeEnum.UWP_Bridge;
				connection.DevicesCount = this.FoundDevice;
				modbusConnectUwpBridgeRTU.password = "";
				connection.Preset = modbusConnectUwpBridgeRTU;
				if (this.FoundDevice > 0)
				{
					connection.SaveConnection();
				}
				modbusConnectStatusRTU.Progress = 100;
				modbusConnectStatusRTU.Status = ModbusConnectStatusEnum.ScanCompleted;
				modbusConnectStatusRTU.ConnectionId = connection.ID;
				queryCallback.Success = JsonConvert.SerializeObject(modbusConnectStatusRTU);
				modbusConnectPayload = this.ModbusConnectPayload;
				if (modbusConnectPayload != null)
				{
					((dynamic)modbusConnectPayload).Invoke(queryCallback);
				}
			}
			// Runs only after a scan that finished or was stopped by Done. Each device is inserted
			// under the connection ID and bridgeId, which replaces the BridgeID set during the
			// scan and may be null when StoreBridge failed.
			if (this.FoundDevice > 0)
			{
				foreach (JALREREN.Electron.Wrapper.Database.Device value in devices)
				{
					value.ConnectionID = connection.ID;
					value.BridgeID = bridgeId;
					value.InsertDevice();
				}
				foreach (KeyValuePair<ConnectedDevice, JALREREN.Electron.Wrapper.Database.Device> deviceLink in deviceLinks)
				{
					// Copies each new database ID back onto its in-memory device through the pairs
					// collected during the scan.
					deviceLink.Key.DatabaseId = deviceLink.Value.ID;
				}
			}
			else
			{
				// Closes the connection data when the scan found nothing.
				this.CloseCurrentConnectionData();
			}
		}

		/// <summary>
		/// Clears the callback first so that no progress reaches the caller after an abort. It then
		/// sets the flag the scan checks, aborts the scan thread if one is held, and closes the
		/// connection data.
		/// </summary>
		public void ModbusConnectUwpBridge_Abort()
		{
			this.ModbusConnectPayload = null;
			this.AbortModbusConnect_UwpBridge = true;
			if (this.ModbusConnectUwpBridge_Thread != null)
			{
				this.ModbusConnectUwpBridge_Thread.Abort();
			}
			this.CloseCurrentConnectionData();
		}

		/// <summary>
		/// Makes the scan leave its loop at the next check, after which the devices found so far
		/// are stored and ScanCompleted is reported.
		/// </summary>
		public void ModbusConnectUwpBridge_Done()
		{
			this.AbortModbusConnect_UwpBridge = false;
			this.DoneModbusConnect_UwpBridge = true;
		}

		/// <summary>
		/// Writes seven registers through WriteMultipleRegisters(248, 0, ...): the slave ID, a
		/// baud-rate code, the constant 8, a parity code, the stop bits, the timeout and the port
		/// number. Each value is cast to ushort, so values outside 0 to 65535 wrap.
		/// </summary>
		private bool ModbusWriteUwpRtuParameters(int slaveId, int baudRate, string parity, int stopBits, int timeout, string port)
		{
			uint baudRateCode;
			// The codes are not in ascending baud order; for example, 14400 maps to 13 and 256000
			// maps to 12. Any rate not listed, such as 4000, falls back to 7, the same code as
			// 9600.
			switch (baudRate)
			{
			case 110:
				baudRateCode = 0U;
				break;
			case 150:
				baudRateCode = 1U;
				break;
			case 300:
				baudRateCode = 2U;
				break;
			case 600:
				baudRateCode = 3U;
				break;
			case 1200:
				baudRateCode = 4U;
				break;
			case 2400:
				baudRateCode = 5U;
				break;
			case 4800:
				baudRateCode = 6U;
				break;
			case 9600:
				baudRateCode = 7U;
				break;
			case 19200:
				baudRateCode = 8U;
				break;
			case 38400:
				baudRateCode = 9U;
				break;
			case 57600:
				baudRateCode = 10U;
				break;
			case 115200:
				baudRateCode = 11U;
				break;
			case 256000:
				baudRateCode = 12U;
				break;
			case 14400:
				baudRateCode = 13U;
				break;
			case 28800:
				baudRateCode = 14U;
				break;
			case 76800:
				baudRateCode = 15U;
				break;
			case 128000:
				baudRateCode = 16U;
				break;
			case 230400:
				baudRateCode = 17U;
				break;
			default:
				baudRateCode = 7U;
				break;
			}
			uint parityCode = 0U;
			// A null parity is treated as empty, and the value is trimmed and upper-cased, so " e
			// " gives 2 and "o" gives 1. "N" and any other value leave the code at 0.
			string normalizedParity = (parity ?? "").Trim().ToUpper();
			if (!(normalizedParity == "O"))
			{
				if (!(normalizedParity == "E"))
				{
					if (normalizedParity == "N")
					{
						parityCode = 0U;
					}
				}
				else
				{
					parityCode = 2U;
				}
			}
			else
			{
				parityCode = 1U;
			}
			// The port number is the first run of digits, so "COM3" gives 3. A port with no digits
			// gives an empty match, on which ushort.Parse throws a FormatException; digits above
			// 65535 throw an OverflowException.
			return this.WriteMultipleRegisters(248, 0, new ushort[]
			{
				(ushort)slaveId,
				(ushort)baudRateCode,
				8,
				(ushort)parityCode,
				(ushort)stopBits,
				(ushort)timeout,
				ushort.Parse(Regex.Match(port, "\\d+").Value)
			}, Constants.Endianness.ENDIANNESS_DONTCARE);
		}

		/// <summary>
		/// Points the open link at the stored device chosen by switchTo, according to the type of
		/// ConnectionData. The result starts as Ok and is overwritten only on failure, so an
		/// unmatched link type leaves Ok unchanged.
		/// </summary>
		internal void SwitchToDevice(ref QueryCallback result, JALREREN.Electron.Wrapper.JsonClassSupport.ConnectedDevice switchTo)
		{
			result.Success = JsonConvert.SerializeObject(new
			{
				Ok = true
			});
			// Holds the firmware-update connection-status lock while the link is retargeted, and
			// releases it before the status is updated.
			FirmwareUpdate.GetInstance().LockConnectionStatusRequest = true;
			if (this.ConnectionData is ConnectionUWPBridgeTCP)
			{
				ConnectionUWPBridgeTCP connectionUWPBridgeTCP = this.ConnectionData as ConnectionUWPBridgeTCP;
				JALREREN.Electron.Wrapper.Database.Device device = new JALREREN.Electron.Wrapper.Database.Device();
				if (device.GetDevice(switchTo.InstanceId))
				{
					// For bridged TCP devices, the scan stored the target IP in Port and the IP
					// port in Speed, so these fields are passed back in those same positions.
					if (connectionUWPBridgeTCP.SwitchToNewDevice(device.Port, device.Speed, device.Address, device.Address, device.Parity, device.StopBits.GetValueOrDefault(), device.Timeout) != CreateConnectionState.OK)
					{
						result.SetError(QueryCallback.CodeEnum.Error, "Error on switch connection");
					}
				}
				else
				{
					result.SetError(QueryCallback.CodeEnum.NotFound, "Internal error (dbData)");
				}
			}
			else if (this.ConnectionData is ConnectionUWPBridgeRTU)
			{
				ConnectionUWPBridgeRTU connectionUWPBridgeRTU = this.ConnectionData as ConnectionUWPBridgeRTU;
				JALREREN.Electron.Wrapper.Database.Device device = new JALREREN.Electron.Wrapper.Database.Device();
				if (device.GetDevice(switchTo.InstanceId))
				{
					// Because of the || short-circuit, the serial parameters are written only
					// after the switch returns OK, and a failure at either step sets the same
					// error.
					if (connectionUWPBridgeRTU.SwitchToNewDevice(device.Port, device.Speed, device.Address, device.Address, device.Parity, device.StopBits.GetValueOrDefault(), device.Timeout) != CreateConnectionState.OK || !this.ModbusWriteUwpRtuParameters(device.Address, device.Speed, device.Parity, device.StopBits.GetValueOrDefault(), device.Timeout, device.Port))
					{
						result.SetError(QueryCallback.CodeEnum.Error, "Error on switch connection");
					}
				}
				else
				{
					result.SetError(QueryCallback.CodeEnum.NotFound, "Internal error (dbData)");
				}
			}
			else if (this.ConnectionData is ConnectionTCP)
			{
				JALREREN.Electron.Wrapper.Database.Device device = new JALREREN.Electron.Wrapper.Database.Device();
				if (device.GetDevice(switchTo.InstanceId))
				{
					int foundCount = 0;
					// Opens a fresh connection from the stored fields with a fixed 8 and no parity
					// string. The device count it returns is not used.
					if (!this.CreateConnection(device.Port, device.Speed, 0, null, 8, device.StopBits.GetValueOrDefault(), device.Address, device.Address, device.Timeout, ref foundCount))
					{
						result.SetError(QueryCallback.CodeEnum.Error, "Error on switch connection");
					}
				}
				else
				{
					result.SetError(QueryCallback.CodeEnum.NotFound, "Internal error (dbData)");
				}
			}
			else if (this.ConnectionData is ConnectionRTU)
			{
				ConnectionRTU connectionRTU = this.ConnectionData as ConnectionRTU;
				// A positive address on switchTo takes priority over the stored row; when no row
				// is found, the current address stays as it was and no error is set.
				if (switchTo.Address > 0)
				{
					connectionRTU.CurrentAddress = switchTo.Address;
				}
				else
				{
					JALREREN.Electron.Wrapper.Database.Device device = new JALREREN.Electron.Wrapper.Database.Device();
					if (device.GetDevice(switchTo.InstanceId))
					{
						connectionRTU.CurrentAddress = (byte)device.Address;
					}
				}
			}
			FirmwareUpdate.GetInstance().LockConnectionStatusRequest = false;
			// A failed switch leaves the status that the link set.
			if (!result.IsError)
			{
				// Marks the shared connection as Connected after every switch that did not fail,
				// including a switch on a link type that matched no branch.
				Connection.GetInstance().ConnectionStatus = ConnectionStatusEnum.Connected;
			}
		}
	}
}
