/*
 * Status tones and publishing actions offered to a sharing page view.
 */
namespace D4BuildGenerator.Sharing;

public enum PageTone { Quiet, Ok, Busy, Warning, Error }

public enum PublishAction { None, Publish, Update, Replace, Retry }
