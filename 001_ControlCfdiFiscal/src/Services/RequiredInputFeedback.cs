/*
 * Shows and removes a "missing" or "review" hint under required WPF inputs without replacing their
 * templates. The first required Mark call builds a hint panel in the input's host panel and stores
 * the input's original local background and border. Later calls only switch visibility, text,
 * colours and the button's action. Clear marks every known input as not required, which restores
 * the stored values but leaves the panels in place. Focus works on its own: it expands the
 * enclosing expanders and moves focus to the input.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ControlCfdiFiscal.Services;

/// <summary>Feedback reversible para campos obligatorios sin reemplazar plantillas.</summary>
internal sealed class RequiredInputFeedback
{
    /// <summary>
    /// Both brushes are static and shared by every input this class marks.
    /// </summary>
    static readonly Brush Pale=new SolidColorBrush(Color.FromRgb(255,241,241)),Outline=new SolidColorBrush(Color.FromRgb(177,65,65));
    readonly Dictionary<Control,Entry> entries=new();
    /// <summary>
    /// Background and Border hold the raw local values, which may be UnsetValue, so Restore can
    /// tell "clear" apart from "set".
    /// </summary>
    sealed record Entry(Control Input,Panel Hint,TextBlock Message,Button Complete,object Background,object Border);
    public void Mark(Control input,bool required,Action complete,bool invalid=false)
    {
        if(!entries.TryGetValue(input,out var entry))
        {
            // An input that has no entry and is not required needs no hint, so nothing is created.
            if(!required)return;
            var hint=new WrapPanel{Margin=new(3,1,0,2),Visibility=Visibility.Collapsed};
            var text=new TextBlock{FontSize=12,Foreground=Outline,VerticalAlignment=VerticalAlignment.Center,Margin=new(0,0,6,0)};
            var button=new Button{Content="Completar dato",FontSize=12,Padding=new(5,1,5,1),MinHeight=23};
            hint.Children.Add(text);hint.Children.Add(button);
            Panel host=(input.Parent as Panel)!;
            // A horizontal row inside a Grid places the hint in that grid instead, below the whole
            // row.
            if(host is StackPanel{Orientation:Orientation.Horizontal} row&&row.Parent is Grid gridHost)host=gridHost;
            // If the parent is not a Panel, the hint is discarded and the input is left unmarked.
            if(host==null)return;
            if(host is Grid grid)
            {
                // A grid without row definitions has one implicit row. Adding it explicitly first
                // keeps the existing content at row 0. For example, the count goes from 0 to 1 to
                // 2, and the hint lands in row 1.
                if(grid.RowDefinitions.Count==0)grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
                grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
                Grid.SetRow(hint,grid.RowDefinitions.Count-1);Grid.SetColumn(hint,0);Grid.SetColumnSpan(hint,Math.Max(1,grid.ColumnDefinitions.Count));
            }
            host.Children.Add(hint);
            entry=new(input,hint,text,button,input.ReadLocalValue(Control.BackgroundProperty),input.ReadLocalValue(Control.BorderBrushProperty));entries.Add(input,entry);
        }
        // Removing the handler before adding it stops repeated Mark calls from stacking Click
        // handlers. The Tag always holds the latest action.
        entry.Complete.Tag=complete;entry.Complete.Click-=Complete;entry.Complete.Click+=Complete;
        entry.Hint.Visibility=required?Visibility.Visible:Visibility.Collapsed;
        entry.Message.Text=invalid?"Revisa este dato":"Falta este dato";
        // SetCurrentValue changes the shown colours without replacing the property's value source,
        // such as bindings or styles.
        if(required){input.SetCurrentValue(Control.BackgroundProperty,Pale);input.SetCurrentValue(Control.BorderBrushProperty,Outline);}
        else {Restore(input,Control.BackgroundProperty,entry.Background);Restore(input,Control.BorderBrushProperty,entry.Border);}
    }
    static void Complete(object sender,RoutedEventArgs e){if(sender is Button{Tag:Action complete})complete();}
    static void Restore(Control input,DependencyProperty property,object value){if(value==DependencyProperty.UnsetValue)input.ClearValue(property);else input.SetValue(property,value);}
    /// <summary>Retira el feedback generado antes de revalidar un formulario editable.</summary>
    public void Clear()
    {foreach(var entry in entries.Values)Mark(entry.Input,false,()=>{});}
    /// <summary>Expande secciones y posiciona el foco en el primer campo faltante.</summary>
    public static void Focus(Control input)
    {
        // The walk expands every Expander among the ancestors, so nested collapsed sections all
        // open.
        for(var parent=input.Parent;parent!=null;parent=LogicalTreeHelper.GetParent(parent))if(parent is Expander expander)expander.IsExpanded=true;
        // Loaded priority defers focusing until the newly expanded content has been laid out.
        input.Dispatcher.BeginInvoke(new Action(()=>
        {input.BringIntoView();FocusManager.SetFocusedElement(FocusManager.GetFocusScope(input),input);input.Focus();Keyboard.Focus(input);if(input is TextBox box)box.SelectAll();}),System.Windows.Threading.DispatcherPriority.Loaded);
    }
}
