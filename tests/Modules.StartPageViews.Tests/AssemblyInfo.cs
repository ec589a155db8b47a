// The start page tests set the add-in's settings folder and start background work (folder index,
// local web server); the classes run one after another so none sees another's folder.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
