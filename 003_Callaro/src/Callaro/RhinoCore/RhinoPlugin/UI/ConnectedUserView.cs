/*
 * Shows one connected user as a row with a device icon, a bold name and a small status line, all
 * built by InitializeComponent before any constructor sets values. The XRUser constructor
 * subscribes to that user's ConnectionStateUpdated event and runs the handler once so the status
 * is current. Dispose removes that subscription. The other two constructors show fixed text and
 * never subscribe.
 */
using Eto.Drawing;
using Eto.Forms;
using System;

namespace Callaro.RhinoCore.RhinoPlugin.UI
{
	public class ConnectedUserView : Panel
	{
		internal readonly XRUser Owner;

		private ImageView icon;
		private Label name;
		private Label status;

		protected override void Dispose(bool disposing)
		{
			// Owner is null when the view was built by either other constructor, and those never
			// subscribed.
			if (disposing && Owner != null)
			{
				Owner.ConnectionStateUpdated -= OnConnectionStateUpdated;
			}

			base.Dispose(disposing);
		}

		public ConnectedUserView()
		{
			InitializeComponent();
		}

		public ConnectedUserView(XRUser user)
		{
			InitializeComponent();

			Owner = user;
			DeviceType = user.DeviceType;
			Name = user.Name;
			Owner.ConnectionStateUpdated += OnConnectionStateUpdated;
			// Fills the status at once instead of waiting for the next state change.
			OnConnectionStateUpdated(Owner);
		}

		/// <summary>
		/// Overload of the default constructor so that we can create local user's Connected User View.
		/// </summary>
		/// <param name="name">The name to display</param>
		/// <param name="deviceType">Type of device (Such as Apple Vision Pro)</param>
		/// <param name="state">Current Connection State</param>
		public ConnectedUserView(string name, string deviceType, ClientConnectionState state)
		{
			InitializeComponent();

			Name = name;
			Status = state.ToString();
		}

		private void OnConnectionStateUpdated(XRUser user)
		{
			// Eto's Invoke runs the label update on the UI thread, whichever thread raised the
			// event.
			Application.Instance.Invoke(() =>
			{
				Status = user.ConnectionState.ToString();
			});
		}

		/// <summary>
		/// This counter belongs to each instance, so every view's three Styled calls use ids
		/// "1000", "1001" and "1002".
		/// </summary>
		private long currentId = 1000;

		public string Name
		{
			set => name.Text = value;
		}

		public DeviceType DeviceType
		{
			set
			{
				switch (value)
				{
					case DeviceType.HoloLens2:
						icon.Image = MainView.LoadBitmap("Icon_HoloLens.png");
						break;
					case DeviceType.Quest:
						icon.Image = MainView.LoadBitmap("Icon_Quest.png");
						break;
					case DeviceType.Android:
						icon.Image = MainView.LoadBitmap("Icon_Android.png");
						break;
					case DeviceType.iOS:
						icon.Image = MainView.LoadBitmap("Icon_iPhone.png");
						break;
					default:
						icon.Image = MainView.LoadBitmap("Icon_QuestionMark.png");
						break;
				}
			}
		}

		public string Status
		{
			set => status.Text = value;
		}

		private void InitializeComponent()
		{
			Padding = 10;
			Size = new Size(-1, 52);

			icon = Styled<ImageView>(itm =>
			{
				itm.Size = new Size(31, 31);
			});
			icon.Image = LoadBitmap("Icon_QuestionMark.png");

			name = Styled<Label>(itm =>
			{
				itm.VerticalAlignment = VerticalAlignment.Center;
				itm.Font = new Font(itm.Font.Family, itm.Font.Size, FontStyle.Bold, FontDecoration.None);
				itm.TextAlignment = TextAlignment.Left;
			});
			name.Text = "Identifying...";

			status = Styled<Label>(itm =>
			{
				itm.VerticalAlignment = VerticalAlignment.Center;
				itm.Font = new Font(itm.Font.Family, 8, FontStyle.None, FontDecoration.None);
				itm.TextAlignment = TextAlignment.Left;
			});
			status.Text = "Status Text...";

			Content = new TableLayout
			{
				Spacing = new Size(10, 10),
				Rows =
				{
					new TableRow
					{
						Cells =
						{
							icon,
							new TableLayout
							{
								Rows =
								{
									new TableRow
									{
										ScaleHeight = true,
										Cells = { name }
									},
									new TableRow
									{
										ScaleHeight = true,
										Cells = { status }
									}
								}
							}
						}
					},
				}
			};
		}

		private T Styled<T>(Action<T> style) where T : Eto.Widget, new()
		{
			var itm = new T();
			style(itm);
			var style_id = currentId++.ToString();
			itm.Style = style_id;
			// Registers the same style action under the new id in Eto's global style table.
			Eto.Style.Add(style_id, new Eto.StyleWidgetHandler<T>(style));
			return itm;
		}

		public static Bitmap LoadBitmap(string resource)
		{
			return Bitmap.FromResource(typeof(EmbeddedResources).FullName + "." + resource);
		}
	}
}
