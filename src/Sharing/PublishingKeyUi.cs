namespace D4BuildGenerator.Sharing;

// Where the page is with its linked build.
public enum PageState
{
    /// <summary>
    /// NotPublished is the default value (0) of PageState.
    /// </summary>
    NotPublished,
    UpToDate,
    HasChanges,
    ChangedOnWebsite,
    PublishedElsewhere
}

public enum PageTone { Quiet, Ok, Busy, Warning, Error }

public enum PublishAction { None, Publish, Update, Replace, Retry }
