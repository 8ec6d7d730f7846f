// Stands in for NGUI: UISlider, a progress bar the user sets.
public class UISlider : UIProgressBar
{
}
