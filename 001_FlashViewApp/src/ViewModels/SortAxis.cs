namespace FlashView.App.ViewModels;

/// <summary>Which attribute the image list / slideshow orders by.</summary>
public enum SortAxis { Name, Date, Rating, Color, Size, DateTaken }
