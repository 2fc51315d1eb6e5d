// Stand-in player output of the Unity Editor stand-in: the App class of a Windows Store project.
using UnityPlayer;
using Windows.UI.Xaml;

namespace Template
{
	sealed partial class App : Application
	{
		private AppCallbacks appCallbacks;

		public App()
		{
			this.InitializeComponent();
			appCallbacks = new AppCallbacks();
		}

		protected override void OnLaunched( Windows.ApplicationModel.Activation.LaunchActivatedEventArgs args )
		{
			Window.Current.Content = new MainPage();
			Window.Current.Activate();
		}
	}
}
