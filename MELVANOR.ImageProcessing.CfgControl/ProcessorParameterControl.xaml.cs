/*
 * Shows one image processor's name and description and fills a stacked panel with one editor per
 * visible parameter, chosen by the parameter's value type. LoadProcessor clears and rebuilds the
 * panel. Each editor's handlers write edits back through SetParameter on the processor in
 * _currentProcessor, then raise ParameterChanged. Handlers are attached only after the editor's
 * starting value is set, so building the panel writes nothing back and raises no event. Clear, or
 * loading null, empties the panel and shows localized placeholder text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MELVANOR.ImageProcessing.Core;

namespace MELVANOR.ImageProcessing.CfgControl;

/// <summary>
/// 处理器参数控件
/// </summary>
public partial class ProcessorParameterControl : UserControl
{
    /// <summary>
    /// Set by LoadProcessor and Clear. Editor handlers read it at edit time rather than capturing
    /// the processor, and use ?. so a null value skips the write.
    /// </summary>
    private ImageProcessorBase? _currentProcessor;
    
    /// <summary>
    /// 参数变化事件
    /// </summary>
    public event EventHandler? ParameterChanged;

    /// <summary>
    /// 初始化处理器参数控件
    /// </summary>
    public ProcessorParameterControl()
    {
        // Must run before UpdateNoProcessorText, because the named text blocks exist only once the
        // XAML is loaded.
        InitializeComponent();
        
        // 初始化文本
        UpdateNoProcessorText();
    }
    
    /// <summary>
    /// 更新无处理器时的文本
    /// </summary>
    private void UpdateNoProcessorText()
    {
        txtProcessorName.Text = LocalizationHelper.GetString("NoProcessorSelected");
        txtProcessorDescription.Text = LocalizationHelper.GetString("PleaseSelectProcessor");
    }

    /// <summary>
    /// 触发参数变化事件
    /// </summary>
    protected virtual void OnParameterChanged()
    {
        // Carries EventArgs.Empty, so listeners learn only that something changed and must read
        // values back from the processor.
        ParameterChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// 加载处理器
    /// </summary>
    /// <param name="processor">图像处理器</param>
    public void LoadProcessor(ImageProcessorBase? processor)
    {
        _currentProcessor = processor;
        // Old editors are removed before either branch, so a null processor also leaves an empty
        // panel.
        pnlParameters.Children.Clear();

        if (processor == null)
        {
            UpdateNoProcessorText();
            return;
        }

        txtProcessorName.Text = processor.Name;
        txtProcessorDescription.Text = processor.Description;

        // 创建参数控件
        var parameters = processor.GetParameters();
        // Editors appear in the order GetParameters returns them, each as a label, then the
        // editor, then an optional description.
        foreach (var param in parameters)
        {
            CreateParameterControl(param);
        }
    }
    
    /// <summary>
    /// 创建参数控件
    /// </summary>
    /// <param name="param">参数</param>
    private void CreateParameterControl(ProcessorParameter param)
    {
        if (!param.IsVisible)
            return;

        // 创建参数标签
        var label = new TextBlock
        {
            Text = param.DisplayName + ":",
            Margin = new Thickness(0, 10, 0, 5),
            FontWeight = FontWeights.Bold,
            FontSize = 13
        };
        pnlParameters.Children.Add(label);

        // 根据参数类型创建相应控件
        UIElement? control = null;

        // String parameters with Options are checked first so they get a drop-down. Float shares
        // the double editor, so SetParameter receives a double for it. Any other type leaves the
        // label with no editor or description.
        if (param.ValueType == typeof(int))
        {
            control = CreateIntegerControl(param);
        }
        else if (param.ValueType == typeof(double) || param.ValueType == typeof(float))
        {
            control = CreateDoubleControl(param);
        }
        else if (param.ValueType == typeof(bool))
        {
            control = CreateBooleanControl(param);
        }
        else if (param.ValueType == typeof(string) && param.Options != null)
        {
            control = CreateComboBoxControl(param);
        }
        else if (param.ValueType == typeof(string))
        {
            control = CreateTextBoxControl(param);
        }

        if (control != null)
        {
            pnlParameters.Children.Add(control);

            // 添加描述
            if (!string.IsNullOrEmpty(param.Description))
            {
                var description = new TextBlock
                {
                    Text = param.Description,
                    Margin = new Thickness(0, 5, 0, 0),
                    FontSize = 11,
                    Foreground = System.Windows.Media.Brushes.Gray,
                    TextWrapping = TextWrapping.Wrap
                };
                pnlParameters.Children.Add(description);
            }
        }
    }

    /// <summary>
    /// 创建整数滑块控件
    /// </summary>
    /// <param name="param">参数</param>
    /// <returns>控件</returns>
    private UIElement CreateIntegerControl(ProcessorParameter param)
    {
        var stackPanel = new StackPanel();

        // 创建文本框显示当前值
        var textBox = new TextBox
        {
            Text = param.Value.ToString(),
            Width = 100,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        // 如果有范围限制，创建滑块
        if (param.MinValue != null && param.MaxValue != null)
        {
            // TickFrequency 1 with snapping keeps the slider on whole numbers, so the int cast in
            // ValueChanged loses nothing.
            var slider = new Slider
            {
                Minimum = Convert.ToDouble(param.MinValue),
                Maximum = Convert.ToDouble(param.MaxValue),
                Value = Convert.ToDouble(param.Value),
                TickFrequency = 1,
                IsSnapToTickEnabled = true,
                Margin = new Thickness(0, 0, 0, 5)
            };

            slider.ValueChanged += (s, e) =>
            {
                int value = (int)slider.Value;
                // Writing the text can re-enter the TextChanged handler below, which then sets the
                // slider to the value it already holds; ValueChanged fires only on a real change,
                // so the cycle ends there.
                textBox.Text = value.ToString();
                _currentProcessor?.SetParameter(param.Name!, value);
                OnParameterChanged();
            };

            textBox.TextChanged += (s, e) =>
            {
                // Typed values reach the processor only through the slider. With a range of 0 to
                // 10, typing "7" moves the slider and ValueChanged stores 7, while "12" or "abc"
                // changes nothing.
                if (int.TryParse(textBox.Text, out int value))
                {
                    int minValue = Convert.ToInt32(param.MinValue);
                    int maxValue = Convert.ToInt32(param.MaxValue);
                    if (value >= minValue && value <= maxValue)
                    {
                        slider.Value = value;
                    }
                }
            };

            stackPanel.Children.Add(slider);
        }
        else
        {
            // 没有范围限制，只使用文本框
            textBox.TextChanged += (s, e) =>
            {
                // Without a range, any parsable integer is stored at once. Partial input such as
                // "" or "-" fails TryParse and is ignored.
                if (int.TryParse(textBox.Text, out int value))
                {
                    _currentProcessor?.SetParameter(param.Name!, value);
                    OnParameterChanged();
                }
            };
        }

        stackPanel.Children.Add(textBox);
        return stackPanel;
    }

    /// <summary>
    /// 创建浮点数滑块控件
    /// </summary>
    /// <param name="param">参数</param>
    /// <returns>控件</returns>
    private UIElement CreateDoubleControl(ProcessorParameter param)
    {
        var stackPanel = new StackPanel();

        // 创建文本框显示当前值
        var textBox = new TextBox
        {
            Text = Convert.ToDouble(param.Value).ToString("F2"),
            Width = 100,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        // 如果有范围限制，创建滑块
        if (param.MinValue != null && param.MaxValue != null)
        {
            // There is no snapping here, so dragging yields arbitrary doubles; TickFrequency only
            // spaces the ticks.
            var slider = new Slider
            {
                Minimum = Convert.ToDouble(param.MinValue),
                Maximum = Convert.ToDouble(param.MaxValue),
                Value = Convert.ToDouble(param.Value),
                TickFrequency = 0.1,
                Margin = new Thickness(0, 0, 0, 5)
            };

            slider.ValueChanged += (s, e) =>
            {
                // For example, a drag to 0.4567 stores 0.46 and shows "0.46". The text change then
                // sets the slider to 0.46, which raises ValueChanged once more with the same
                // rounded value.
                double value = Math.Round(slider.Value, 2);
                textBox.Text = value.ToString("F2");
                _currentProcessor?.SetParameter(param.Name!, value);
                OnParameterChanged();
            };

            textBox.TextChanged += (s, e) =>
            {
                // double.TryParse and ToString("F2") both use the current culture, so the
                // displayed text parses back with the same decimal separator.
                if (double.TryParse(textBox.Text, out double value))
                {
                    double minValue = Convert.ToDouble(param.MinValue);
                    double maxValue = Convert.ToDouble(param.MaxValue);
                    if (value >= minValue && value <= maxValue)
                    {
                        slider.Value = value;
                    }
                }
            };

            stackPanel.Children.Add(slider);
        }
        else
        {
            // 没有范围限制，只使用文本框
            textBox.TextChanged += (s, e) =>
            {
                if (double.TryParse(textBox.Text, out double value))
                {
                    _currentProcessor?.SetParameter(param.Name!, value);
                    OnParameterChanged();
                }
            };
        }

        stackPanel.Children.Add(textBox);
        return stackPanel;
    }

    /// <summary>
    /// 创建布尔复选框控件
    /// </summary>
    /// <param name="param">参数</param>
    /// <returns>控件</returns>
    private UIElement CreateBooleanControl(ProcessorParameter param)
    {
        // IsChecked is set here, before Checked and Unchecked are attached, so the starting state
        // is not written back.
        var checkBox = new CheckBox
        {
            Content = param.DisplayName,
            IsChecked = Convert.ToBoolean(param.Value),
            Margin = new Thickness(0, 5, 0, 0)
        };

        checkBox.Checked += (s, e) =>
        {
            _currentProcessor?.SetParameter(param.Name!, true);
            OnParameterChanged();
        };

        checkBox.Unchecked += (s, e) =>
        {
            _currentProcessor?.SetParameter(param.Name!, false);
            OnParameterChanged();
        };

        return checkBox;
    }

    /// <summary>
    /// 创建下拉框控件
    /// </summary>
    /// <param name="param">参数</param>
    /// <returns>控件</returns>
    private UIElement CreateComboBoxControl(ProcessorParameter param)
    {
        var comboBox = new ComboBox
        {
            Margin = new Thickness(0, 5, 0, 0),
            Width = 200,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        // 添加选项
        if (param.Options != null)
        {
            foreach (var option in param.Options)
            {
                comboBox.Items.Add(option);
            }
        }

        // This is set before SelectionChanged is attached. If param.Value equals none of the
        // options, nothing is selected.
        comboBox.SelectedItem = param.Value;

        comboBox.SelectionChanged += (s, e) =>
        {
            // A null selection writes nothing and raises no event.
            if (comboBox.SelectedItem != null)
            {
                _currentProcessor?.SetParameter(param.Name!, comboBox.SelectedItem.ToString());
                
                // 如果是滤波器类型变化，需要重新加载参数
                if (param.Name == "FilterType")
                {
                    // This rebuilds the whole panel, including this combo box, because another
                    // filter type can expose a different parameter list. The new combo gets its
                    // selection before its handler exists, so the rebuild does not recurse.
                    // ParameterChanged fires after the rebuild.
                    LoadProcessor(_currentProcessor);
                }
                
                OnParameterChanged();
            }
        };

        return comboBox;
    }

    /// <summary>
    /// 创建文本框控件
    /// </summary>
    /// <param name="param">参数</param>
    /// <returns>控件</returns>
    private UIElement CreateTextBoxControl(ProcessorParameter param)
    {
        var textBox = new TextBox
        {
            Text = param.Value?.ToString() ?? "",
            Margin = new Thickness(0, 5, 0, 0),
            Width = 200,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        textBox.TextChanged += (s, e) =>
        {
            // Every keystroke stores the full text, including an empty string, and raises
            // ParameterChanged.
            _currentProcessor?.SetParameter(param.Name!, textBox.Text);
            OnParameterChanged();
        };

        return textBox;
    }

    /// <summary>
    /// 获取当前处理器
    /// </summary>
    /// <returns>处理器</returns>
    public ImageProcessorBase? GetProcessor()
    {
        return _currentProcessor;
    }

    /// <summary>
    /// 清空界面
    /// </summary>
    public void Clear()
    {
        // Ends in the same state as LoadProcessor(null).
        _currentProcessor = null;
        pnlParameters.Children.Clear();
        UpdateNoProcessorText();
    }
}
