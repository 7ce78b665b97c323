/*
 * Lists six sort keys, each paired in ascending and descending order.
 */
using FlashView.Core.Domain;

namespace FlashView.Core.Navigation;

public enum SortMode { NameAsc, NameDesc, DateAsc, DateDesc, RatingAsc, RatingDesc, ColorAsc, ColorDesc, SizeAsc, SizeDesc, DateTakenAsc, DateTakenDesc }
