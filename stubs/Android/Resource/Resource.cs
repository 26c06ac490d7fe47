// Stand-in for Android.Resource (the framework's resource ids) of the Android platform (Mono.Android),
// with the real platform values.
namespace Android
{
    public sealed class Resource
    {
        private Resource()
        {
        }

        public sealed class Attribute
        {
            public const int ActionBarSize = 16843499;
            public const int StateChecked = 16842912;
            public const int StateEnabled = 16842910;
            public const int StateFocused = 16842908;
            public const int StatePressed = 16842919;
            public const int StateSelected = 16842913;
            public const int SelectableItemBackground = 16843534;
        }

        public sealed class Color
        {
            public const int Transparent = 17170445;
            public const int Black = 17170444;
            public const int White = 17170443;
        }

        public sealed class Id
        {
            public const int Home = 16908332;
            public const int Content = 16908290;
            public const int Custom = 16908331;
            public const int Message = 16908299;
            public const int Button1 = 16908313;
            public const int Button2 = 16908314;
            public const int Button3 = 16908315;
            public const int Empty = 16908292;
            public const int Icon = 16908294;
            public const int List = 16908298;
            public const int Progress = 16908301;
            public const int Text1 = 16908308;
            public const int Text2 = 16908309;
            public const int Title = 16908310;
        }

        public sealed class Style
        {
            public const int AnimationDialog = 16973826;
        }

        public sealed class Layout
        {
            public const int SimpleListItem1 = 17367043;
        }
    }
}
