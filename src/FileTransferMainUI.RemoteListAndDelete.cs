/*
 * Lists a remote machine's folder over the shared socket connection and deletes remote files and
 * folders from that listing. ListFiles sends a path request, reads reply chunks made of 792-byte
 * records, decodes each record with DeSerialize, filters and stages the entries, and calls
 * RefreshRemoteListview to merge them into RightFolderList once an end record (type 3) arrives. On
 * deletion, RightClickDelete copies the current selection and hands it to DeleteRemoteItems on a
 * new STA thread. That method asks for confirmation, sends per-folder requests and per-file or
 * batched file requests, reports the outcome, and starts a listing refresh. State shared between
 * these methods includes RightFolderList, the RFoldersList and RFilesList staging lists, the
 * localIconCollection icon cache and App.IsWebSocketFreeDic[0], and every UI change goes through
 * Dispatcher.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Web;
using System.Runtime.InteropServices;
using Etier.IconHelper;
using GongSolutions.Wpf.DragDrop;
using GongSolutions.Wpf.DragDrop.Utilities;
using Microsoft.Win32;
using System.Windows.Input.Manipulations;
using System.Windows.Threading;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Drawing.Imaging;
using Ionic.Zlib;
using ObbeZa.Properties;
using System.Management;
using System.Windows.Forms.VisualStyles;
using Point = System.Windows.Point;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using Mouse = System.Windows.Input.Mouse;
using TextBox = System.Windows.Controls.TextBox;
using MessageBox = System.Windows.MessageBox;
using Image = System.Drawing.Image;
using Size = System.Windows.Size;
using Application = System.Windows.Application;
using System.Drawing.Printing;


namespace ObbeZa
{
    public partial class FileTransferMainUI : Window, GongSolutions.Wpf.DragDrop.IDropTarget, INotifyPropertyChanged
    {
        #region Remote Explorer
		/// <summary>
		/// Asks the remote side for the contents of filePath and fills RightFolderList, returning
		/// true once an end record has been read. A SocketException or ObjectDisposedException
		/// triggers reconnection and a full resend of the request. Any other exception, a rejected
		/// chunk length included, ends the call with false. When wait is set, the receive calls get
		/// -1 instead of 0 as their third argument, and con is passed to the reconnection helpers.
		/// </summary>
		bool ListFiles(string filePath, bool wait = false, int con = 0, bool bUDPtransfer = false)
		{
			bool retVal = false;
			bool canRetry = true;
			int Foldercount = 0;
			int FileCount = 0;
			// The top panel and top bar stay disabled for the whole call and are re-enabled only
			// after the retry loop ends, whether the listing succeeded or failed.
			this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(() =>
			{
				RightTopPanel.IsEnabled = false;
				RightTopTopbar.IsEnabled = false;
			}));
			// Folders and files are staged in separate lists so that RefreshRemoteListview can
			// place every folder ahead of every file.
			RFilesList = new ObservableCollection<FolderItem>();
			RFoldersList = new ObservableCollection<FolderItem>();
			do
			{
				this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(() =>
				{
					// Only an arrow cursor is swapped for the wait cursor, so a different override
					// set elsewhere is left alone.
					if (Mouse.OverrideCursor == Cursors.Arrow)
					{
						Mouse.OverrideCursor = Cursors.Wait;
					}
					RightFolderListing.IsHitTestVisible = false;
				}));
				try
				{
					// nType holds the type of the last record read. The chunk loop below repeats
					// until that type is 3, the end-of-listing marker.
					int nType = 3;
					// A resent request starts its counts and lists afresh.
					Foldercount = 0;
					FileCount = 0;
					RFilesList.Clear();
					RFoldersList.Clear();
					// Example: "C:\Users" is sent as "C:\Users\", while the root "\" is sent
					// unchanged.
					if (!filePath.EndsWith("\\"))
					{
						filePath = filePath + "\\";
					}
					// The request frame is one command byte 6, then the UTF-8 path length as a
					// 4-byte BitConverter integer, then the path bytes. The three sends must keep
					// this order.
					byte[] sendMsg = new byte[1];
					sendMsg[0] = (byte)6;

					byte[] bytePath = Encoding.UTF8.GetBytes(filePath);
					byte[] byteLength = BitConverter.GetBytes(bytePath.Length);

					SocketCommunication.GetInstance.Send(sendMsg, 1, 0);
					SocketCommunication.GetInstance.Send(byteLength, 4, 0);
					SocketCommunication.GetInstance.Send(bytePath, bytePath.Length, 0);

					this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(() =>
					{
						RemoteFolderUp.IsHitTestVisible = false;
						hostToViewer.IsEnabled = false;

						// The shown list is emptied before the reply arrives, so entries appear in
						// it one by one as they are accepted.
						RightFolderList.Clear();
					}));

					// Each pass reads one reply chunk. A listing can span several chunks, so
					// reading continues until a chunk ends on a type 3 record.
					do
					{

						HtoVStruct hv = new HtoVStruct();
						byte[] byteReceivedDataLength = new byte[4];
						int length = 0;

						byte[] bReceivedData;
						if (wait)
						{
							// Connection types 1 and 3 and a Mac host prefix each chunk with its
							// 4-byte length. Other connections read straight into a fixed
							// 59400-byte buffer with no prefix.
							if (App.connType == 1 || App.connType == 3 || App.ISHostMAC)
							{
								SocketCommunication.GetInstance.Receive(ref byteReceivedDataLength, 4, -1, 0);
								length = BitConverter.ToInt32(byteReceivedDataLength, 0);
								if (App.TestingLogEnable)
								{
									RPCFTLog.WriteLogFile("wait length RECEIVED: " + length.ToString());
								}

								// A length of -7 shows the folder-access message. Because it is
								// negative, it then fails the range check below, and the call ends
								// with false and no retry, since InvalidDataException falls to the
								// general catch.
								if (length == -7)
								{
									this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(() =>
									{
										CommonUtilityFunctions.ShowMsgBox(this, strings.Message_GrantaccesstothisfolderfromyourremotemachinesSecurityPrivacypreferenceslocatedinSystemPreferencesFilesandFolders, CommonUtilityFunctions.MsgBoxButton.OK, "");

									}));
								}

								// Accepted lengths run from 0 to 59400, the same size as the fixed
								// buffer, so a corrupt prefix cannot cause an oversized
								// allocation.
								if (length < 0 || length > 59400)
								{
									throw new InvalidDataException("Invalid listing length received: " + length.ToString());
								}

								bReceivedData = new byte[length];

								SocketCommunication.GetInstance.Receive(ref bReceivedData, length, 0, 0);
							}
							else
							{
								// With no prefix, the record walk below covers the whole
								// 59400-byte buffer.
								length = 59400;


								bReceivedData = new byte[length];
								int receivedDataLen = SocketCommunication.GetInstance.Receive(ref bReceivedData, length, -1, 0);
							}
						}
						else
						{
							if (App.connType == 1 || App.connType == 3 || App.ISHostMAC)
							{
								SocketCommunication.GetInstance.Receive(ref byteReceivedDataLength, 4, 0, 0);
								length = BitConverter.ToInt32(byteReceivedDataLength, 0);
								if (App.TestingLogEnable)
								{
									RPCFTLog.WriteLogFile("nowait length RECEIVED: " + length.ToString());
								}

								if (length == -7)
								{
									this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(() =>
									{
										CommonUtilityFunctions.ShowMsgBox(this, strings.Message_GrantaccesstothisfolderfromyourremotemachinesSecurityPrivacypreferenceslocatedinSystemPreferencesFilesandFolders, CommonUtilityFunctions.MsgBoxButton.OK, "");

									}));
								}

							}
							else
							{

								length = 59400;
							}
							// In the non-wait branch, this one check covers both the prefixed
							// length and the fixed size.
							if (length < 0 || length > 59400)
							{
								throw new InvalidDataException("Invalid listing length received: " + length.ToString());
							}
							bReceivedData = new byte[length];
							int receivedDataLen = SocketCommunication.GetInstance.Receive(ref bReceivedData, length, 0, 0);
						}


						try
						{
							// incomingOffset steps through the chunk one 792-byte record at a
							// time. A full 59400-byte chunk holds exactly 75 records (75 × 792 =
							// 59400).
							int incomingOffset = 0;
							do
							{
								byte[] recordBuffer;
								int copySize;


								try
								{
									recordBuffer = new byte[792];

									// A short final record is copied only in part, and the rest of
									// the fresh recordBuffer stays zero.
									copySize = Math.Min(recordBuffer.Length, bReceivedData.Length - incomingOffset);
									Buffer.BlockCopy(bReceivedData, incomingOffset, recordBuffer, 0, copySize);
									DeSerialize(recordBuffer, ref hv);

									// copySize is 0 only for a zero-length chunk, because the
									// do-while body still runs once. That empty chunk is treated
									// as the end of the listing.
									if (copySize == 0)
									{
										hv.nType = 3;
									}
									incomingOffset = incomingOffset + copySize;
									if (incomingOffset > bReceivedData.Length)
									{
										break;
									}
								}
								catch (Exception ex)
								{
									// A record that fails to parse is logged, and the walk
									// continues with whatever values hv still holds.
									RPCFTLog.WriteLogFile("incomingOffset " + incomingOffset.ToString() + " length: " + bReceivedData.Length.ToString());
									RPCFTLog.WriteLogFile("Exception while struct parsing " + ex.ToString());
								}
								nType = hv.nType;
								// Type 1 records and DRIVE records both become folder entries with
								// isFolder set.
								if (hv.nType == 1 || hv.nType == (int)SharedConstant.NodeType.DRIVE)
								{
									// Names containing a control character, a NUL, or any of \ / *
									// ? " < > | are dropped without being listed or counted. The
									// two flags between them cover all sixteen characters.
									bool bNameStringInvalid1 = false;
									bool bNameStringInvalid = false;
									bNameStringInvalid1 |= hv.m_name.ToString().Contains("\a");
									bNameStringInvalid |= hv.m_name.ToString().Contains("\b");
									bNameStringInvalid1 |= hv.m_name.ToString().Contains("\f");
									bNameStringInvalid |= hv.m_name.ToString().Contains("\n");
									bNameStringInvalid1 |= hv.m_name.ToString().Contains("\r");
									bNameStringInvalid |= hv.m_name.ToString().Contains("\t");
									bNameStringInvalid1 |= hv.m_name.ToString().Contains("\v");
									bNameStringInvalid |= hv.m_name.ToString().Contains("\0");
									bNameStringInvalid1 |= hv.m_name.ToString().Contains("\\");
									bNameStringInvalid |= hv.m_name.ToString().Contains("/");
									bNameStringInvalid1 |= hv.m_name.ToString().Contains("*");
									bNameStringInvalid |= hv.m_name.ToString().Contains("?");
									bNameStringInvalid1 |= hv.m_name.ToString().Contains("\"");
									bNameStringInvalid |= hv.m_name.ToString().Contains("<");
									bNameStringInvalid1 |= hv.m_name.ToString().Contains(">");
									bNameStringInvalid |= hv.m_name.ToString().Contains("|");

									if (!bNameStringInvalid1 && !bNameStringInvalid)
									{
										FolderItem fi = new FolderItem();

										fi.Path = WindowsPath(hv.m_FullPath.ToString());
										fi.isFolder = true;

										// For host version 1 and later, the record type chooses
										// the folder or drive icon. For older hosts, a path
										// shorter than 3 characters gets the drive icon and
										// anything longer gets the folder icon.
										if (App.m_iFTHostVersion >= 1)
										{

											if (nType == 1)
											{
												ImageSource icon = null;
												// localIconCollection keeps one icon per key
												// ("Folder", "Drive" or a file extension), so the
												// shell icon lookup runs once per key and later
												// records reuse the cached image.
												if (localIconCollection.ContainsKey("Folder"))
												{
													icon = localIconCollection["Folder"];
												}
												else
												{
													icon = BitmapSourceFromIcon(
													Etier.IconHelper.IconReader.GetDefaultFolderIcon(IconReader.IconSize.Small));
													icon.Freeze();
													localIconCollection.Add("Folder", icon);
												}
												icon.Freeze();
												fi.Image = icon;

											}
											else if (nType == (int)SharedConstant.NodeType.DRIVE)
											{
												ImageSource wpfBitmap;
												if (localIconCollection.ContainsKey("Drive"))
												{
													wpfBitmap = localIconCollection["Drive"];
												}
												else
												{
													wpfBitmap = BitmapSourceFromIcon(
													Etier.IconHelper.IconReader.GetDefaultDriveIcon(IconReader.IconSize.Small));

													localIconCollection.Add("Drive", wpfBitmap);
												}
												// If Freeze throws on this thread, the freeze and
												// the assignment are retried through
												// Application.Current.Dispatcher.
												try
												{
													wpfBitmap.Freeze();
													fi.Image = wpfBitmap;
												}
												catch (Exception ex)
												{
													Application.Current.Dispatcher.Invoke(new Action(() =>
													{
														wpfBitmap.Freeze();
														fi.Image = wpfBitmap;
													}));
												}
											}
										}
										else
										{
											if (fi.Path.ToString().Length < 3)
											{
												ImageSource icon = null;
												if (localIconCollection.ContainsKey("Drive"))
												{
													icon = localIconCollection["Drive"];
												}
												else
												{
													icon = BitmapSourceFromIcon(
													Etier.IconHelper.IconReader.GetDefaultDriveIcon(IconReader.IconSize.Small));

													localIconCollection.Add("Drive", icon);
												}
												icon.Freeze();
												fi.Image = icon;

											}
											else
											{
												ImageSource icon = null;
												if (localIconCollection.ContainsKey("Folder"))
												{
													icon = localIconCollection["Folder"];
												}
												else
												{
													icon = BitmapSourceFromIcon(
													Etier.IconHelper.IconReader.GetDefaultFolderIcon(IconReader.IconSize.Small));
													icon.Freeze();
													localIconCollection.Add("Folder", icon);
												}
												icon.Freeze();
												fi.Image = icon;
											}
										}

										// When the root "\" is listed, a name without a colon gets
										// one appended, so "C" is shown as "C:".
										if (filePath == "\\" && !hv.m_name.Contains<char>(':'))
										{
											hv.m_name = hv.m_name + ":";
										}

										fi.Folder = hv.m_name.ToString();
										fi.ModifiedDate = hv.m_lmd;
										bool bResult = false;
										string urlencodevalue = fi.Path;
										// When IsSpecialCharacter reports true, the length is
										// measured on the URL-encoded path. Encoding can lengthen
										// it: one "é" becomes "%c3%a9". Items whose measured path
										// is 248 characters or more are not added to the lists
										// nor counted.
										bResult = IsSpecialCharacter(fi.Path, ref bResult);
										//Client checks for folders with path more than 248 length.				
										if (bResult)
										{
											urlencodevalue = HttpUtility.UrlEncode(fi.Path);
										}

										// The add and the count happen on the dispatcher. Invoke
										// is synchronous, so Foldercount is already updated when
										// the count text is built below.
										Application.Current.Dispatcher.Invoke(new Action(() =>
										{
											if (urlencodevalue.Length < 248)
											{
												RFoldersList.Add(fi);
												RightFolderList.Add(fi);
												Foldercount++;
											}
										}));
									}
								}
								else if (hv.nType == (int)SharedConstant.NodeType.PLAIN_FILE)
								{
									// Same sixteen-character name filter as for folders.
									bool bNameStringInvalid1 = false;
									bool bNameStringInvalid = false;
									bNameStringInvalid1 |= hv.m_name.ToString().Contains("\a");
									bNameStringInvalid |= hv.m_name.ToString().Contains("\b");
									bNameStringInvalid1 |= hv.m_name.ToString().Contains("\f");
									bNameStringInvalid |= hv.m_name.ToString().Contains("\n");
									bNameStringInvalid1 |= hv.m_name.ToString().Contains("\r");
									bNameStringInvalid |= hv.m_name.ToString().Contains("\t");
									bNameStringInvalid1 |= hv.m_name.ToString().Contains("\v");
									bNameStringInvalid |= hv.m_name.ToString().Contains("\0");
									bNameStringInvalid1 |= hv.m_name.ToString().Contains("\\");
									bNameStringInvalid |= hv.m_name.ToString().Contains("/");
									bNameStringInvalid1 |= hv.m_name.ToString().Contains("*");
									bNameStringInvalid |= hv.m_name.ToString().Contains("?");
									bNameStringInvalid1 |= hv.m_name.ToString().Contains("\"");
									bNameStringInvalid |= hv.m_name.ToString().Contains("<");
									bNameStringInvalid1 |= hv.m_name.ToString().Contains(">");
									bNameStringInvalid |= hv.m_name.ToString().Contains("|");
									if (!bNameStringInvalid1 && !bNameStringInvalid)
									{
										FolderItem newEntry = new FolderItem();

										try
										{
											// The extension starts at the last dot, so "a.tar.gz"
											// gives ".gz". A name without a dot makes
											// Substring throw, and the catch falls back to the
											// generic file icon.
											string strExt = hv.m_name.Substring(hv.m_name.LastIndexOf("."));
											ImageSource icon = null;
											if (localIconCollection.ContainsKey(strExt))
											{
												icon = localIconCollection[strExt];
											}
											else
											{
												icon = BitmapSourceFromIcon(
												Etier.IconHelper.IconReader.IconFromExtension(strExt, IconReader.IconSize.Small));
												localIconCollection.Add(strExt, icon);
											}
											icon.Freeze();
											newEntry.Image = icon;

										}
										catch (Exception ex)
										{
											ImageSource icon = BitmapFrame.Create(Application.GetResourceStream(new Uri("/Images/rpcfile.png", UriKind.RelativeOrAbsolute)).Stream);
											icon.Freeze();
											newEntry.Image = icon;
										}

										try
										{
											// The size arrives as text. Example: "1024" gives Size
											// "1024" and SizeInBytes 1024. A negative value gives
											// "NA" and 0, a non-numeric value makes Convert throw
											// so the outer catch logs it and Size stays unset, and
											// an empty value is only logged.
											if (!string.IsNullOrEmpty(hv.lsize))
											{
												if (Convert.ToInt64(hv.lsize) < 0)
												{
													newEntry.Size = "NA";
													newEntry.SizeInBytes = 0;
												}
												else
												{
													newEntry.Size = hv.lsize.ToString();
													try
													{
														newEntry.SizeInBytes = Convert.ToInt64(hv.lsize);
													}
													catch (Exception ex)
													{
													}
												}
											}
											else
											{
												RPCFTLog.WriteLogFile("hv.lsize is null or empty");
											}
										}
										catch (Exception ex)
										{
											RPCFTLog.WriteLogFile("Unable to get size: " + hv.lsize.ToString() + "Error: " + ex.ToString());
										}
										newEntry.Path = WindowsPath(hv.m_FullPath.ToString());
										newEntry.isFolder = false;
										// Same root rule as for folders: a name without a colon
										// gets one appended.
										if (filePath == "\\" && !hv.m_name.Contains<char>(':'))
										{
											hv.m_name = hv.m_name + ":";
										}
										newEntry.Folder = hv.m_name.ToString();
										newEntry.ModifiedDate = hv.m_lmd.ToString();
										bool bResult = false;
										string urlencodevalue = newEntry.Path;
										//Client checks for files with path more than 248 length. 
										bResult = IsSpecialCharacter(newEntry.Path, ref bResult);
										if (bResult)
										{
											urlencodevalue = HttpUtility.UrlEncode(newEntry.Path);
										}

										// Files are subject to the same 248-character limit as
										// folders, measured on the possibly URL-encoded path.
										Application.Current.Dispatcher.Invoke(new Action(() =>
										{
											if (urlencodevalue.Length < 248)
											{
												RightFolderList.Add(newEntry);
												RFilesList.Add(newEntry);
												FileCount++;
											}

										}));
									}
								}
								else if (hv.nType == 3)
								{
									// Type 3 stops the record walk, so any bytes after it in the
									// chunk are ignored.
									break;
								}

							} while (incomingOffset < bReceivedData.Length);
						}
						catch (Exception ex)
						{
							RPCFTLog.WriteLogFile("Exception while receiving: " + ex.ToString());
						}
						if (hv.nType == 3)
						{
							// Only an end record triggers the merge into the shown list and
							// restores the cursor and hit testing. A chunk without one leaves the
							// view in its busy state for the next chunk.
							RefreshRemoteListview(hv.nType);
							this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(() =>
							{
								if (Mouse.OverrideCursor == Cursors.Wait)
								{
									Mouse.OverrideCursor = Cursors.Arrow;
								}
								RightFolderListing.IsHitTestVisible = true;
							}));
						}

						// The count text is rebuilt after every chunk. Example: 2 folders and 0
						// files give "2 " + Text_Folders, and no entries at all give
						// Text_NoFilesorFolders.
						this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(() =>
						{
							if (Foldercount > 0)
							{
								if (FileCount > 0)
								{
									RemoteItemCountDis.Text = Foldercount.ToString() + " " + strings.Text_Folders + ", " + FileCount.ToString() + " " + strings.Text_Files;
								}
								else
								{
									RemoteItemCountDis.Text = Foldercount.ToString() + " " + strings.Text_Folders;
								}
							}
							else
							{
								if (FileCount > 0)
								{
									RemoteItemCountDis.Text = FileCount.ToString() + " " + strings.Text_Files;
								}
								else
								{
									RemoteItemCountDis.Text = strings.Text_NoFilesorFolders;
								}
							}
						}));

					}
					while (nType != 3);
					retVal = true;
					canRetry = false;
				}
				catch (SocketException se)
				{
					// A socket failure leaves canRetry true, so after reconnection the whole
					// request is sent again from the start, with no limit on attempts.
					InitiateReconnection("ListFiles SocketException", con, se.ToString());
					CheckForReconnection("ListFiles SocketException", con);
				}
				catch (ObjectDisposedException ode)
				{
					InitiateReconnection("ListFiles ObjectDisposedException", con, ode.ToString());
					CheckForReconnection("ListFiles ObjectDisposedException", con);
				}
				catch (Exception er)
				{
					canRetry = false;
					RPCFTLog.WriteLogFile("Exception in ListFiles.... " + er.ToString());
					retVal = false;
				}


			}
			while (canRetry);
			// The first completed call only sets the flag. Every later call also runs
			// SaveDirectory, whether or not the listing succeeded.
			if (!IsRemoteLoadedFirstTime)
			{
				IsRemoteLoadedFirstTime = true;
			}
			else
			{
				SaveDirectory();
			}
			// The UI is restored here on every outcome, including a failed listing.
			this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(() =>
			{
				RightTopPanel.IsEnabled = true;
				RightTopTopbar.IsEnabled = true;
				if (Mouse.OverrideCursor == Cursors.Wait)
				{
					Mouse.OverrideCursor = Cursors.Arrow;
				}
				RemoteFolderUp.IsHitTestVisible = true;
				RightFolderListing.IsHitTestVisible = true;
			}));

			return retVal;
		}

		/// <summary>
		/// With type 3, RightFolderList is replaced by a new collection holding the staged folders
		/// followed by the staged files, and the staging lists are then emptied. Union also drops
		/// any item equal to an earlier one under FolderItem's equality. With any other type, the
		/// view is only refreshed and its selection cleared. Both cases run at DataBind priority.
		/// </summary>
		private void RefreshRemoteListview(int type = 0)
        {
            // Remote list view updation

            try
            {
                this.Dispatcher.Invoke(DispatcherPriority.DataBind, new System.Windows.Forms.MethodInvoker(() =>
                {
					if (type == 3)
					{
						RightFolderList.Clear();
						RightFolderList = new ObservableCollection<FolderItem>(RFoldersList.Union(RFilesList).ToList());
						RFoldersList.Clear();
						RFilesList.Clear();
					}
                    RightFolderListing.Items.Refresh();
                    RightFolderListing.SelectedItem = null;
                }));
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ RefreshRemoteListview : " + ex.ToString());
            }
		}

        /// <summary>
        /// Marshals the first Marshal.SizeOf(HtoVStruct) bytes of buffer into obj through unmanaged
        /// memory. It then re-decodes three string fields as UTF-8 from fixed offsets: the name at
        /// 4, the size at 260 and the full path at 536. Each is copied into a 256-byte array and
        /// stripped of NULs at both ends. The buffer must cover rawsize bytes and each
        /// offset-plus-length range; ListFiles passes 792-byte records, which end exactly where the
        /// path field ends (536 + 256). Errors are logged rather than thrown.
        /// </summary>
        public static void DeSerialize(byte[] buffer, ref HtoVStruct obj)
        {
			try
			{
				int rawsize = Marshal.SizeOf(typeof(HtoVStruct));
				IntPtr buff = Marshal.AllocHGlobal(rawsize);
				Marshal.Copy(buffer, 0, buff, rawsize);
				obj = (HtoVStruct)Marshal.PtrToStructure(buff, obj.GetType());

				byte[] nameBuffer = new byte[256];
				byte[] fullPathBuffer = new byte[256];
				byte[] sizeBuffer = new byte[256];
				// The byte count copied is the length of the string the marshaller produced, so
				// that length decides how many raw bytes from offset 4 are decoded.
				Buffer.BlockCopy(buffer, 4, nameBuffer, 0, obj.m_name.Length);

				obj.m_name = Encoding.UTF8.GetString(nameBuffer).Trim('\0');
				Buffer.BlockCopy(buffer, 536, fullPathBuffer, 0, obj.m_FullPath.Length);
				obj.m_FullPath = Encoding.UTF8.GetString(fullPathBuffer).Trim('\0');
				Buffer.BlockCopy(buffer, 260, sizeBuffer, 0, obj.lsize.Length);
				obj.lsize = Encoding.UTF8.GetString(sizeBuffer).Trim('\0');

				Marshal.FreeHGlobal(buff);
			}
			catch (Exception ex)
			{
				RPCFTLog.WriteLogFile("FT-Initiator : exception  " + ex.ToString());
			}
	}

		/// <summary>
		/// Sends delete command 5 with the length-prefixed UTF-8 path and reads a 4-byte status. It
		/// returns 1 on FILE_SUCCESS, and otherwise shows a message and returns 0. Only an
		/// exception leads to a retry: it triggers reconnection and a full resend with no attempt
		/// limit, while a failure status is never retried.
		/// </summary>
		private int RemoteDeleteFolderAsync(string name)
		{
			bool canRetry = false;
			int ret = 0;
			if (App.TestingLogEnable) { RPCFTLog.WriteLogFile("Remote Delete Folder Name Send : " + name); }
			do
			{
				// Every attempt, the first one included, starts by calling CheckForReconnection.
				CheckForReconnection("RemoteDeleteFolderAsync", 0);

				try
				{
					byte[] sendMsg = new byte[1];
					sendMsg[0] = (byte)5;
					byte[] bytePath = Encoding.UTF8.GetBytes(name);
					int toSend = bytePath.Length;

					SocketCommunication.GetInstance.Send(sendMsg, 1, 0);
					SocketCommunication.GetInstance.Send(BitConverter.GetBytes(toSend), 4, 0);
					SocketCommunication.GetInstance.Send(bytePath, toSend, 0);

					byte[] bufAck = new byte[4];
					SocketCommunication.GetInstance.Receive(ref bufAck, sizeof(int), -1, 0);
					int ack = BitConverter.ToInt32(bufAck, 0);
					if (ack == (int)Status.FILE_SUCCESS)
					{
						ret = 1;
					}
					else
					{
						RPCFTLog.WriteLogFile("Remote Folder Deletion failed");
						RPCFTLog.WriteLogFile("Acknowledgement Received: " + ack.ToString());
						this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(() =>
						{
							// When hostOsType is "4", status -8 gets the permissions message.
							// Every other failure gets the generic folder message with the name
							// appended.
							if (App.hostOsType == "4")
							{
								if (ack == -8)
								{
									CommonUtilityFunctions.ShowMsgBox(this, "Action could not be completed as you do not have the required permissions." + name, CommonUtilityFunctions.MsgBoxButton.OK, "");
								}
								else
								{
									CommonUtilityFunctions.ShowMsgBox(this, strings.Message_Failedtodeletethefolder + name, CommonUtilityFunctions.MsgBoxButton.OK, "");

								}
							}
							else
							{
								CommonUtilityFunctions.ShowMsgBox(this, strings.Message_Failedtodeletethefolder + name, CommonUtilityFunctions.MsgBoxButton.OK, "");

							}
						}));
						ret = 0;
					}

					canRetry = false;
				}
				catch (Exception sEx)
				{
					canRetry = true;
					InitiateReconnection("RemoteDeleteFolderAsync", 0, sEx.ToString());
				}

			} while (canRetry);
			return ret;
		}

		/// <summary>
		/// Works like the folder delete but uses command 4. Its generic failure message puts a
		/// space before the name.
		/// </summary>
		private int RemoteDeleteFileAsync(string name)
        {

            bool canRetry = false;
            int ret = 0;
            if (App.TestingLogEnable) { RPCFTLog.WriteLogFile("Remote Delete File Name Send : " + name); }

            do
            {
                CheckForReconnection("RemoteDeleteFileAsync", 0);

                try
                {
                    byte[] sendMessage = new byte[1];
                    sendMessage[0] = (byte)4;
                    byte[] toSend = Encoding.UTF8.GetBytes(name);
                    int toSendLength = toSend.Length;
                    SocketCommunication.GetInstance.Send(sendMessage, 1, 0);
                    SocketCommunication.GetInstance.Send(BitConverter.GetBytes(toSendLength), 4, 0);
                    SocketCommunication.GetInstance.Send(toSend, toSendLength, 0);

                    byte[] buffer = new byte[4];
                    SocketCommunication.GetInstance.Receive(ref buffer, 4, -1, 0);
                    int ack = BitConverter.ToInt32(buffer, 0);
                    if (ack == (int)Status.FILE_SUCCESS)
                    {
                        ret = 1;
                    }
                    else
                    {
                        RPCFTLog.WriteLogFile("Remote Delete File failed : " + name);
                        RPCFTLog.WriteLogFile("Acknowledgement Received: " + ack.ToString());

						this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(() =>
						{
							if (App.hostOsType == "4")
							{
								if (ack == -8)
								{
									CommonUtilityFunctions.ShowMsgBox(this, "Action could not be completed as you do not have the required permissions." + name, CommonUtilityFunctions.MsgBoxButton.OK, "");
								}
								else
								{
									CommonUtilityFunctions.ShowMsgBox(this, strings.Message_Failedtodeletethefile + " " + name, CommonUtilityFunctions.MsgBoxButton.OK, "");
								}
							}
							else
							{
								CommonUtilityFunctions.ShowMsgBox(this, strings.Message_Failedtodeletethefile + " " + name, CommonUtilityFunctions.MsgBoxButton.OK, "");

							}
						}));
						ret = 0;

                    }
                    canRetry = false;
                }
                catch (Exception ex)
                {
                    canRetry = true;
                    InitiateReconnection("RemoteDeleteFileAsync", 0, ex.ToString());
                }
            }
            while (canRetry);
            return ret;
        }

        private void RightDelete_Click(object sender, RoutedEventArgs e)
        {
            RightClickDelete();
        }
        /// <summary>
        /// For connection types 2 and 4, the websocket is checked first, and if it is down the
        /// method logs, shows an error and stops. A context item is required, although what gets
        /// deleted is the list's whole selection. The selection is copied into a list on the
        /// calling thread, and the network work then runs on a new STA thread.
        /// </summary>
        private void RightClickDelete()
        {
			try
			{
				if (App.connType == 2 || App.connType == 4)
				{
					bool bWsStatus = SocketCommunication.GetInstance.CheckIfWebSock1Connected();
					if (!bWsStatus)
					{
						RPCFTLog.WriteLogFile("RightClickDelete Websockcheck : " + bWsStatus.ToString());
						UpdateMultipleTransferLogsUI("Items could not be deleted from remote computer");
						CommonUtilityFunctions.ShowSmallMsgBox(this, strings.Text_Couldnotdeletefoldersfiles, CommonUtilityFunctions.MsgBoxButton.OK, "");
						return;
					}
				}

				if (RightCurrentContextItem == null)
				{
					RPCFTLog.WriteLogFile("RightCurrentContextItem is null @ RightClickDelete");
					return;
				}
				List<FolderItem> SelectedItemForDelete = new List<FolderItem>();
				System.Collections.IList items = RightFolderListing.SelectedItems;
				SelectedItemForDelete = items.Cast<FolderItem>().ToList<FolderItem>();

				if (SelectedItemForDelete != null && SelectedItemForDelete.Count > 0)
				{
					Thread t1 = new Thread(() =>
					{
						DeleteRemoteItems(SelectedItemForDelete);
					});
					t1.SetApartmentState(ApartmentState.STA);
					t1.Start();
				}
			}
			catch (Exception ex)
			{
				RPCFTLog.WriteLogFile("E @ RightClickDelete : " + ex.ToString());
			}
		}

        private void DeleteRemoteItems(List<FolderItem> SelectedItemForDelete)
        {
			// App.IsWebSocketFreeDic[0] is set false for the duration. It is set back to true at
			// the end only if the user declines or an exception occurs before the refresh thread
			// is started. Otherwise it is left false here.
			App.IsWebSocketFreeDic[0] = false;
			bool websocketCheck = false;
			try
			{
				if (SelectedItemForDelete != null && SelectedItemForDelete.Count > 0)
				{
					bool bDeleteItems = false;

					// The confirmation dialog runs on the UI thread. Invoke is synchronous, so
					// bDeleteItems is already set when it is tested.
					this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(() =>
					{
						bDeleteItems = CommonUtilityFunctions.ShowMsgBox(this, strings.Mrssage_Areyousureyouwanttodeletetheselectedfilesfolders, CommonUtilityFunctions.MsgBoxButton.YesNo, "RemotePC");
					}));

					if (bDeleteItems)
					{
						this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(() =>
						{
							Mouse.OverrideCursor = Cursors.Wait;
						}));
						FolderItem fiSel = null;
						// fiSel is set only for a single selection and is used to name that item's
						// path in the log messages.
						if (SelectedItemForDelete.Count == 1)
						{
							fiSel = SelectedItemForDelete[0];
						}
						int failcount = 0;
						// When the host supports the optimized delete, files are sent in batches.
						// Folders are always deleted one at a time, in selection order.
						bool bOptimizedRDelete = false;
						string pathSet = string.Empty;
						int WSSmaxsize = 59400;
						try
						{
							bOptimizedRDelete = VersionCheckForOptimizedDeleteSupport();
						}
						catch (Exception ex)
						{
							RPCFTLog.WriteLogFile("Exception in RightDelete_Click - OptimizedDelete: " + ex.ToString());
						}

						foreach (FolderItem fi in SelectedItemForDelete)
						{
							try
							{
								if (fi.isFolder)
								{
									if (RemoteDeleteFolderAsync(fi.Path) != 1)
									{
										failcount++;
									}
								}
								else
								{
									if (bOptimizedRDelete)
									{
										// A batch is a list of paths each preceded by "|", for
										// example "|C:\a.txt" and then "|C:\a.txt|C:\b.txt". When
										// adding the next path would push the batch past 59400
										// UTF-8 bytes, the current batch is sent and that path
										// starts a new one.
										string pathFileItem = fi.Path.ToString();
										string checkPathCount = string.Empty;
										checkPathCount = pathSet + "|" + pathFileItem;
										if (System.Text.Encoding.UTF8.GetBytes(checkPathCount).Length > WSSmaxsize)
										{
											int ret = RemoteDeleteFileAsyncOptimized(pathSet);
											pathSet = string.Empty;
											pathSet = pathSet + "|" + pathFileItem;
											// failcount counts failed calls, not failed items: a
											// failed batch adds 1 however many files it held, and
											// an exception for an item is logged but not counted.
											if (ret != 1)
											{
												failcount++;
											}
										}
										else
										{
											pathSet = pathSet + "|" + pathFileItem;
										}
									}
									else
									{
										if (RemoteDeleteFileAsync(fi.Path) != 1)
										{
											failcount++;
										}
									}
								}
							}
							catch (Exception ex)
							{
								RPCFTLog.WriteLogFile("Exception in RightDelete_Click  " + ex.ToString());
							}
						}
						// The last, partly filled batch is sent after the loop.
						if (bOptimizedRDelete && !string.IsNullOrEmpty(pathSet))
						{
							int ret = RemoteDeleteFileAsyncOptimized(pathSet);
							pathSet = string.Empty;
							if (ret != 1)
							{
								failcount++;
							}
						}

						this.Dispatcher.Invoke((Action)(() => Mouse.OverrideCursor = Cursors.Arrow), DispatcherPriority.ContextIdle);
						// A failcount of exactly 1 selects the single-item text even when several
						// items were selected. The log names a path only when exactly one item was
						// selected.
						if (failcount > 0)
						{
							if (failcount == 1)
							{
								UpdateProgress(strings.Text_Couldnotdeletefolderfile, 0);
								if (fiSel != null)
								{
									if (fiSel.isFolder)
									{
										UpdateMultipleTransferLogsUI("Folder path " + fiSel.Path + " could not be deleted from remote computer");
									}
									else
									{
										UpdateMultipleTransferLogsUI("File path " + fiSel.Path + " could not be deleted from remote computer");
									}
								}
								else
								{
									UpdateMultipleTransferLogsUI("Item could not be deleted from remote computer");
								}
							}
							else
							{
								UpdateProgress(strings.Text_Couldnotdeletefoldersfiles, 0);
								UpdateMultipleTransferLogsUI("Items could not be deleted from remote computer");
							}
						}
						else
						{
							if (SelectedItemForDelete.Count > 1)
							{
								UpdateProgress(strings.Text_foldersfilesdeletedsucessfully, 0);
							}
							else
							{
								UpdateProgress(strings.Text_folderfiledeletedsucessfully, 0);
							}
							if (fiSel != null)
							{
								if (fiSel.isFolder)
								{
									UpdateMultipleTransferLogsUI("Folder path " + fiSel.Path + " deleted from remote computer");
								}
								else
								{
									UpdateMultipleTransferLogsUI("File path " + fiSel.Path + " deleted from remote computer");
								}
							}
							else
							{
								UpdateMultipleTransferLogsUI("Items deleted from remote computer");
							}
						}
						// Marks the deletion as done so the websocket flag is not reset here. The
						// listing of JALVERAConstants.RightSourcePath is then refreshed on its own
						// STA thread.
						websocketCheck = true;

						Thread t1 = new Thread(() =>
						{
							RefreshRemoteFolderListing(JALVERAConstants.RightSourcePath, false, 0, false);
						});
						t1.SetApartmentState(ApartmentState.STA);
						t1.Start();
					}
				}
				// This cursor reset also covers the path where the user declines the deletion.
				this.Dispatcher.Invoke((Action)(() => Mouse.OverrideCursor = Cursors.Arrow), DispatcherPriority.ContextIdle);
			}
			catch (Exception ex)
			{
				RPCFTLog.WriteLogFile("Exception in RightClickDelete " + ex.ToString());
			}
			if (!websocketCheck)
			{
				App.IsWebSocketFreeDic[0] = true;
			}
		}
        #endregion
    }
}
