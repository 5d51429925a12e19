/*
 * Builds a borderless WPF dialog over a GameOptions instance for screen, graphics and sound
 * settings. The constructor loads current INI values into controls, creating a control only when
 * its key exists, and registers a writer for each one in changes. On save, the handler applies the
 * screen choice through SetScreen and runs every writer. It then calls GameOptions.Save, so the
 * file changes only if every step succeeds. Any exception is shown in the status line and the
 * dialog stays open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelteMex
{
    public sealed class GameOptionsWindow
    {
        /// <summary>
        /// The window is public so the caller can show it and read DialogResult, which is set to
        /// true only after a successful save.
        /// </summary>
        public readonly Window Window;
        private readonly GameOptions options;
        private static readonly CultureInfo Inv=CultureInfo.InvariantCulture;
        /// <summary>
        /// This flag is true while FillResolutions rebuilds the list, so the format handler ignores
        /// selection changes raised meanwhile.
        /// </summary>
        private bool loading;
        private readonly ComboBox format=new ComboBox();
        private readonly ComboBox resolution=new ComboBox();
        private readonly ComboBox mode=new ComboBox();
        /// <summary>
        /// Holds deferred writers, one per graphics or sound control, run on save; Quality keys
        /// them by key, the others by section plus key.
        /// </summary>
        private readonly Dictionary<string,Action> changes=new Dictionary<string,Action>();
        private readonly TextBlock status=new TextBlock();
        /// <summary>
        /// This is width x height as read from the INI, or 1280x720 as the default, and it is
        /// always offered in the list even when it is not in Resolutions.
        /// </summary>
        private readonly string fileResolution;

        public GameOptionsWindow(Window owner,string root)
        {
            // GameOptions is created first, so a missing or oversized INI throws before any window
            // exists.
            options=new GameOptions(root);
            Window=new Window {
                Title="TelteMex · Настройки игры",Width=690,Height=710,WindowStyle=WindowStyle.None,ResizeMode=ResizeMode.NoResize,
                WindowStartupLocation=WindowStartupLocation.CenterOwner,
                Background=new SolidColorBrush(Color.FromRgb(0x12,0x14,0x0f)),Foreground=new SolidColorBrush(Color.FromRgb(0xe7,0xdc,0xc4)),
                FontFamily=new FontFamily("Segoe UI"),FontSize=13
            };
            // An owner that has not loaded yet is not assigned, so the dialog then opens unowned;
            // its resources are still shared for styling.
            if(owner.IsLoaded) Window.Owner=owner;
            Window.Resources=owner.Resources;
            Grid layout=new Grid { Margin=new Thickness(25) };
            layout.RowDefinitions.Add(new RowDefinition { Height=GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition());
            layout.RowDefinitions.Add(new RowDefinition { Height=GridLength.Auto });
            Window.Content=layout;
            TextBlock header=new TextBlock { Text="Настройки игры",FontFamily=new FontFamily("Georgia"),FontSize=26,Margin=new Thickness(0,0,0,20) };
            layout.Children.Add(header);
            // WindowStyle.None leaves no title bar, so dragging the header moves the window.
            header.MouseLeftButtonDown+=delegate { Window.DragMove(); };
            ScrollViewer scroll=new ScrollViewer { VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
            Grid.SetRow(scroll,1);
            layout.Children.Add(scroll);
            StackPanel p=new StackPanel { Margin=new Thickness(0,0,15,0) };
            scroll.Content=p;
            Section(p,"ЭКРАН");
            foreach(string category in new[]{"Все форматы","16:9","16:10","21:9 / UltraWide","32:9 / Super UltraWide","Другие"}) format.Items.Add(category);
            format.SelectedIndex=0;
            Row(p,"Формат экрана",format);
            Row(p,"Разрешение",resolution);
            mode.Items.Add("Оконный");
            mode.Items.Add("Полноэкранный");
            mode.Items.Add("В окне без рамки");
            // Fullscreen counts as TRUE in any case or as 1; any other value means windowed.
            mode.SelectedIndex=options.Get("RenderState","bFullScreen","FALSE").Equals("TRUE",StringComparison.OrdinalIgnoreCase)||options.Get("RenderState","bFullScreen","0")=="1"?1:0;
            string borderless=options.Get("RenderState","bBorderless","FALSE");
            // A set bBorderless (TRUE, 1 or YES) overrides the fullscreen reading, matching
            // SetScreen, which writes borderless with bFullScreen FALSE.
            if(borderless.Equals("TRUE",StringComparison.OrdinalIgnoreCase)||borderless=="1"||borderless.Equals("YES",StringComparison.OrdinalIgnoreCase)) mode.SelectedIndex=2;
            mode.ToolTip="Без рамки: текущий RFBC разворачивает игровое окно на весь монитор.";
            // Controls are disabled when their keys are missing because Set cannot add keys, and
            // the save handler then refuses to proceed.
            mode.IsEnabled=options.Has("RenderState","bFullScreen");
            Row(p,"Режим экрана",mode);
            resolution.IsEnabled=options.Has("RenderState","ScreenXSize")&&options.Has("RenderState","ScreenYSize");
            fileResolution=options.Get("RenderState","ScreenXSize","1280")+"x"+options.Get("RenderState","ScreenYSize","720");
            // The list is filled before the format handler is attached and while All is selected,
            // so the file's value becomes the first selection.
            FillResolutions(fileResolution);
            // Refilling keeps the current resolution when the new filter still contains it;
            // otherwise the first match is chosen.
            format.SelectionChanged+=delegate { if(!loading) FillResolutions(resolution.SelectedItem as string??fileResolution); };
            p.Children.Add(new TextBlock { Text="2K: 2560×1440 · 4K: 3840×2160 · 21:9 и 32:9.\nПолноэкранный режим требует поддержки разрешения монитором и драйвером. Изменения применяются после запуска игры.",TextWrapping=TextWrapping.Wrap,Foreground=Brushes.DarkKhaki,FontSize=11,Margin=new Thickness(0,7,0,18) });
            Section(p,"ГРАФИКА");
            Quality(p,"Текстуры","TextureDetail");
            Quality(p,"Тени","ShadowDetail");
            Quality(p,"Динамический свет","DynamicLight");
            Number(p,"Дальность видимости","RenderState","SeeDistance",1,10,1);
            Number(p,"Гамма (полный экран)","RenderState","Gamma",0.5,1.5,0.05);
            Toggle(p,"Детальные текстуры","RenderState","bDetailTexture");
            Toggle(p,"Ускорение мыши","RenderState","bMouseAccelation");
            Section(p,"ЗВУК");
            Toggle(p,"Звук включён","Sound","Sound");
            Toggle(p,"Музыка включена","Sound","music");
            Number(p,"Музыка","Sound","MusicVol",0,1,0.05);
            Number(p,"Эффекты","Sound","SoundVol",0,1,0.05);
            Number(p,"Окружение","Sound","AmbVol",0,1,0.05);
            StackPanel foot=new StackPanel { Margin=new Thickness(0,15,0,0) };
            Grid.SetRow(foot,2);
            layout.Children.Add(foot);
            status.Text="Изменяется только R3Engine.ini. Перед сохранением создаётся резервная копия.";
            status.TextWrapping=TextWrapping.Wrap;status.FontSize=11;status.Foreground=Brushes.DarkKhaki;
            foot.Children.Add(status);
            StackPanel buttons=new StackPanel { Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,12,0,0) };
            foot.Children.Add(buttons);
            Button cancel=new Button { Content="Отмена",Margin=new Thickness(0,0,10,0) };
            cancel.Click+=delegate { Window.Close(); };
            buttons.Children.Add(cancel);
            Button save=new Button { Content="Сохранить",Background=new SolidColorBrush(Color.FromRgb(0x55,0x1d,0x1f)) };
            buttons.Children.Add(save);
            // Screen keys are set before the other writers; all of them change only the in-memory
            // lines, and only options.Save touches disk.
            save.Click+=delegate {
                try {
                    if(!resolution.IsEnabled||!mode.IsEnabled) throw new InvalidOperationException("В INI отсутствуют обязательные настройки экрана. Восстановите файл клиента.");
                    // Mode index 1 means fullscreen, 2 means borderless and 0 means windowed.
                    options.SetScreen(resolution.SelectedItem as string,mode.SelectedIndex==1,mode.SelectedIndex==2);
                    foreach(Action write in changes.Values) write();
                    options.Save(UpdateEngine.GameRunning);
                    Window.DialogResult=true;
                } catch(Exception ex) { status.Text=ex.Message; }
            };
        }
        /// <summary>
        /// Classifies a WxH string by ratio: 1366x768 (1.779) lies within 0.02 of 16:9, 1920x1200
        /// is 16:10, 3440x1440 (2.39) is 21:9, 5120x1440 (3.56) is 32:9, and 2048x1080 (1.90)
        /// matches none, so it gets Другие.
        /// </summary>
        private static string Aspect(string resolution)
        {
            string[] parts=resolution.Split('x');
            double ratio=double.Parse(parts[0],Inv)/double.Parse(parts[1],Inv);
            if(Math.Abs(ratio-16.0/9.0)<0.02) return "16:9";
            if(Math.Abs(ratio-1.6)<0.02) return "16:10";
            if(ratio>2.2&&ratio<2.6) return "21:9 / UltraWide";
            if(ratio>3.4&&ratio<3.7) return "32:9 / Super UltraWide";
            return "Другие";
        }
        /// <summary>
        /// Exercises the filters by setting format.SelectedIndex, which runs the SelectionChanged
        /// handler and refills the list, and throws on a missing or misplaced entry; it finishes
        /// with All selected and the mode set to borderless.
        /// </summary>
        public void SmokeTest()
        {
            format.SelectedIndex=1;
            if(!resolution.Items.Contains("2560x1440")||!resolution.Items.Contains("3840x2160")) throw new Exception("QHD/UHD filter");
            format.SelectedIndex=3;
            if(!resolution.Items.Contains("3440x1440")) throw new Exception("UltraWide filter");
            format.SelectedIndex=4;
            if(!resolution.Items.Contains("5120x1440")||resolution.Items.Contains("3840x2160")) throw new Exception("Super UltraWide filter");
            format.SelectedIndex=0;
            if(mode.Items.Count!=3) throw new Exception("Screen modes missing");
            mode.SelectedIndex=2;
        }
        /// <summary>
        /// Rebuilds the resolution list for the current filter. Every category matches at least one
        /// built-in entry (Другие has 2048x1080), so some item is always selected.
        /// </summary>
        private void FillResolutions(string selected)
        {
            loading=true;
            try {
                resolution.Items.Clear();
                List<string> all=new List<string>(GameOptions.Resolutions);
                // The INI's own resolution is added when it is not built in, for example 1024x768,
                // so it stays selectable under All or under its ratio group (here Другие).
                if(!all.Contains(fileResolution)) all.Add(fileResolution);
                string category=format.SelectedItem as string;
                foreach(string item in all) if(category=="Все форматы"||Aspect(item)==category) resolution.Items.Add(item);
                if(resolution.Items.Contains(selected)) resolution.SelectedItem=selected; else if(resolution.Items.Count>0) resolution.SelectedIndex=0;
            } finally { loading=false; }
        }
        private static void Section(Panel p,string name) { p.Children.Add(new TextBlock { Text=name,FontSize=11,Foreground=Brushes.DarkKhaki,Margin=new Thickness(0,12,0,10) }); }
        /// <summary>
        /// Builds a two-column row: a 235-pixel label, then the control filling the rest at least
        /// 31 pixels tall.
        /// </summary>
        private static void Row(Panel p,string label,FrameworkElement control)
        {
            Grid row=new Grid { Margin=new Thickness(0,4,0,4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(235) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.Children.Add(new TextBlock { Text=label,VerticalAlignment=VerticalAlignment.Center });
            Grid.SetColumn(control,1);
            row.Children.Add(control);
            control.MinHeight=31;
            p.Children.Add(row);
        }
        private void Quality(Panel p,string label,string key)
        {
            // A control is created only for a key present in the INI, so its writer never hits
            // Set's missing-key error.
            if(!options.Has("RenderState",key)) return;
            ComboBox combo=new ComboBox();
            // TextureDetail starts at Низко while the others start at Отключено; in both lists the
            // index 0–3 is the stored value.
            foreach(string value in key=="TextureDetail"?new[]{"Низко","Средне","Высоко","Максимально"}:new[]{"Отключено","Низко","Средне","Высоко"}) combo.Items.Add(value);
            // A non-numeric value, or one outside 0–3, falls back to 2, so "5" selects index 2.
            int current=int.TryParse(options.Get("RenderState",key,"2"),out current)&&current>=0&&current<=3?current:2;
            combo.SelectedIndex=current;
            Row(p,label,combo);
            changes[key]=delegate { options.Set("RenderState",key,combo.SelectedIndex.ToString(Inv)); };
        }
        private void Toggle(Panel p,string label,string section,string key)
        {
            if(!options.Has(section,key)) return;
            string current=options.Get(section,key,"FALSE");
            // The box is checked for TRUE in any case or for 1; the writer always stores TRUE or
            // FALSE, so a 1 is saved as TRUE.
            CheckBox check=new CheckBox { IsChecked=current.Equals("TRUE",StringComparison.OrdinalIgnoreCase)||current=="1",VerticalContentAlignment=VerticalAlignment.Center };
            Row(p,label,check);
            changes[section+key]=delegate { options.Set(section,key,check.IsChecked==true?"TRUE":"FALSE"); };
        }
        private void Number(Panel p,string label,string section,string key,double min,double max,double step)
        {
            if(!options.Has(section,key)) return;
            double initial;
            // The value is parsed with the invariant culture, an unparsable one starts at min, and
            // the result is clamped to min–max, so SeeDistance 15 shows as 10.
            if(!double.TryParse(options.Get(section,key,min.ToString(Inv)),NumberStyles.Float,Inv,out initial)) initial=min;
            Slider slider=new Slider { Minimum=min,Maximum=max,Value=Math.Max(min,Math.Min(max,initial)),TickFrequency=step,IsSnapToTickEnabled=true,VerticalAlignment=VerticalAlignment.Center };
            Grid row=new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(47) });
            TextBlock text=new TextBlock { Text=slider.Value.ToString("0.##",Inv),VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=HorizontalAlignment.Right };
            Grid.SetColumn(text,1);
            row.Children.Add(slider);
            row.Children.Add(text);
            slider.ValueChanged+=delegate { text.Text=slider.Value.ToString("0.##",Inv); };
            Row(p,label,row);
            // Values are saved with format 0.##, so even an untouched value is normalised:
            // SeeDistance 5.0 is written as 5.
            changes[section+key]=delegate { options.Set(section,key,slider.Value.ToString("0.##",Inv)); };
        }
    }
}
