/*
 * Drives a stop visit through text commands sent to a Session and checks the result in three
 * places: the screen dump that `show` returns, the server's call log, and the route JSON the
 * server holds. Most tests begin on Route Details, either directly or after heading to and
 * arriving at the first stop with AtFirstStop. Each command's reply carries any alerts and
 * analytics events it raised, so an assertion is made on the reply of the step that causes it. A
 * confirmation alert must be answered before the next step takes effect.
 */
using Newtonsoft.Json.Linq;
using SkiaSharp;
using Xunit;

namespace MauiRouteApp.Tests;

/// <summary>A stop visit: heading to it, arriving, reporting its items, photos, payment and signature, completing and editing it, driven through the phone stand-in against the route server stand-in.</summary>
public class StopVisitSessionTests
{
    /// <summary>
    /// Heading to the stop and arriving each raise a confirmation, so each tap is followed by
    /// `answer YES`. The optional hook is passed to OnRouteDetails, which lets a test edit the
    /// route data before it loads.
    /// </summary>
    private static Session AtFirstStop(Action<Session> beforeSignIn = null)
    {
        var session = Session.OnRouteDetails(beforeSignIn);
        session.Send("tap Head To");
        session.Send("answer YES");
        session.Send("tap Arrive");
        session.Send("answer YES");
        return session;
    }

    /// <summary>
    /// Reads the first stop from the server's copy of the route, so its values reflect what the app
    /// sent.
    /// </summary>
    private static JToken FirstStop(Session session) => session.ServerRoute["stops"]![0]!;

    [Fact]
    public void HeadToChecksTheVersionDepartsAndStartsTracking()
    {
        using var session = Session.OnRouteDetails();
        // Sets a GPS fix before departing so that tracking has a point to send.
        session.Send("gps 39.95 -82.9 10");

        Assert.Contains("ALERT: Confirm Departure | Please confirm that you'd like to continue to Eastside Collision Center.", session.Send("tap Head To"));
        var departed = session.Send("answer YES");
        // Gives tracking time to submit track points before the server log is checked.
        session.Send("wait 1");

        Assert.Contains("analytics: routeStarted", departed);
        Assert.Contains("analytics: headedToStop", departed);
        var screen = session.Send("show");
        Assert.Contains("screen: Destination (DestinationForm)", screen);
        Assert.Contains("DestinationNameLabel: Eastside Collision Center", screen);
        // The newline in the pattern requires the version check to be logged before headToStop for
        // the first stop.
        Assert.Matches("getRouteVersion .*\n.*headToStop .*stop=0a190e04", session.ServerLog);
        Assert.Contains("submitTrackPoints", session.ServerLog);
        Assert.Equal("0a190e04-9c8d-4f1e-91d2-44901e9c9c35", (string)session.ServerRoute["currentStop_id"]);
    }

    [Fact]
    public void HeadingHomeWithUnfinishedStopsIsRefused()
    {
        using var session = Session.OnRouteDetails();

        // This tap is refused with an alert, and the test checks that neither the screen nor the
        // server log changes.
        Assert.Contains("ALERT: Unfinished Route", session.Send("tap Head To 2"));
        session.Send("answer OK");

        Assert.Contains("screen: Route Details", session.Send("show"));
        Assert.DoesNotContain("headToStop", session.ServerLog);
    }

    [Fact]
    public void ArriveConfirmsAndOpensTheStopDetails()
    {
        using var session = Session.OnRouteDetails();
        session.Send("tap Head To");
        session.Send("answer YES");

        Assert.Contains("ALERT: Confirm Arrival | Please confirm that you've arrived at Eastside Collision Center.", session.Send("tap Arrive"));
        Assert.Contains("analytics: arrivedAtStop", session.Send("answer YES"));

        var screen = session.Send("show");
        Assert.Contains("screen: Stop Details (StopDetailsForm)", screen);
        Assert.Contains("label: Front bumper cover", screen);
        Assert.Contains("label: 0 of 2 tasks complete", screen);
        Assert.Contains("arriveStop                   stop=0a190e04", session.ServerLog);
        // Arrival must replace the null timestamp with a real arrival time on the server.
        Assert.NotEqual(Datatier.Maindefs.Constants.nullTimestamp, (long)FirstStop(session)["actualArrivalTimestamp"]);
    }

    [Fact]
    public void ReportingEveryRowEnablesNextToTheSignatureScreen()
    {
        using var session = AtFirstStop();

        session.Send("tap Delivered");
        var screen = session.Send("show");
        Assert.Contains("label: Salesperson: Mike Reynolds", screen);
        Assert.Contains("label: Invoice #731904", screen);
        Assert.Contains("label: 1 of 2 tasks complete", screen);
        // Next stays disabled while any task row has no report.
        Assert.Contains("button NextButton: Next [disabled]", screen);

        // Marking the second row Not Delivered still counts as completing the task, which takes
        // the count to 2 of 2 and enables Next.
        session.Send("tap Not Delivered 2");
        Assert.Contains("label: 2 of 2 tasks complete", session.Send("show"));
        session.Send("tap Next");

        Assert.Contains("screen: Payment & Signature (SignatureForm)", session.Send("show"));
    }

    [Fact]
    public void PhotosAreShrunkStoredCountedAndDeleted()
    {
        using var session = AtFirstStop();
        // A 2:1 picture that is wider than the stored size, so the stored file shows whether it
        // was scaled down.
        var picture = session.Picture(1000, 500);

        // Each camera command comes before the tap that captures a photo, so that tap receives
        // this picture.
        session.Send("camera " + picture);
        session.Send("tap ImageButton");
        Assert.Contains("label: Image 1/1", session.Send("show"));
        session.Send("camera " + picture);
        session.Send("tap Add Photos");
        Assert.Contains("label: Image 2/2", session.Send("show"));
        Assert.Contains("ALERT: Confirm Deletion", session.Send("tap Delete"));
        session.Send("answer YES");
        // After one of the two photos is deleted, the carousel holds one item.
        Assert.Contains("carousel _carousel: 1 items", session.Send("show"));
        session.Send("tap Done");

        var screen = session.Send("show");
        Assert.Contains("screen: Stop Details", screen);
        // Back on Stop Details, the row's count label reads 1, while the image button shows no
        // image.
        Assert.Matches(@"imagebutton ImageButton: \(none\)\n +label: 1\n", screen);
        var stored = Assert.Single(Directory.GetFiles(Path.Combine(session.DataDir, "phone/files")));
        using var photo = SKBitmap.Decode(stored);
        // The 1000×500 picture is stored at 800×400, so both sides are scaled by the same factor
        // of 0.8 and the 2:1 shape is kept.
        Assert.Equal((800, 400), (photo.Width, photo.Height));
    }

    [Fact]
    public void CompletionSendsTheStopSignatureAndPhotos()
    {
        // Before sign-in, the first item gets an existing photo id, so that the test can check
        // that deleting this photo removes the id.
        using var session = AtFirstStop(s =>
        {
            var routes = JObject.Parse(File.ReadAllText(s.RoutesFile));
            routes["routes"]![0]!["stops"]![0]!["orders"]![0]!["orderItems"]![0]!["photoFile_ids"] = new JArray("uploaded-photo");
            File.WriteAllText(s.RoutesFile, routes.ToString());
        });
        session.Send("tap ImageButton");
        session.Send("tap Delete");
        session.Send("answer YES");
        session.Send("camera " + session.Picture(1600, 1200));
        session.Send("tap Add Photos");
        session.Send("tap Done");
        session.Send("tap Delivered");
        session.Send("tap Not Delivered 2");
        session.Send("tap Next");
        session.Send("pick _paymentKindPicker Cash");
        // The amount has three decimals, and the assertion on paymentAmount fixes how it is scaled
        // when stored.
        session.Send("type _paymentCollectedField 12.345");
        session.Send("type _signatureNameField Tony");
        session.Send("draw _signaturePad 10,10 50,40 90,10");

        var completed = session.Send("tap Complete Stop");

        Assert.Contains("analytics: completedStop", completed);
        // One command completes the stop, sends the signature and uploads the new photo, so all of
        // the events appear in its reply.
        Assert.Contains("analytics: photoUploaded", completed);
        var screen = session.Send("show");
        Assert.Contains("screen: Route Details", screen);
        Assert.Contains("completeStop ", session.ServerLog);
        Assert.Contains("uploadStopCompleteSignature ", session.ServerLog);
        var stop = FirstStop(session);
        Assert.Equal(123400, (long)stop["paymentAmount"]);
        Assert.Equal("Tony", (string)stop["signatureName"]);
        var items = stop["orders"]![0]!["orderItems"]!;
        Assert.Equal(new[] { true, false }, items.Select(i => (bool)i["isComplete"]));
        var photoId = (string)Assert.Single(items[0]!["photoFile_ids"]!);
        // Only the newly captured photo's id remains, and the server holds a JPEG under that id.
        Assert.NotEqual("uploaded-photo", photoId);
        Assert.Single(Directory.GetFiles(Path.Combine(session.DataDir, "server/photos"), photoId + ".jpg"));

        using var http = new HttpClient();
        // Fetches the signature over HTTP from the server and checks that the bytes decode as an
        // image.
        var signature = http.GetByteArrayAsync($"{session.Server}/getstopcompletesignature/{(string)stop["_id"]}").Result;
        Assert.NotNull(SKBitmap.Decode(signature));
    }

    [Fact]
    public void NoPaymentCompletesThoughTheAmountEntryIsUnreadable()
    {
        using var session = AtFirstStop();
        session.Send("tap Delivered");
        session.Send("tap Delivered 2");
        session.Send("tap Next");
        session.Send("pick _paymentKindPicker None");
        // The amount cannot be read as a number because it contains a letter O, but with the None
        // kind the stop still completes and stores 0.
        session.Send("type _paymentCollectedField 1O");
        session.Send("type _signatureNameField Tony");
        session.Send("draw _signaturePad 10,10 50,40");
        session.Send("tap Complete Stop");

        Assert.Contains("screen: Route Details", session.Send("show"));
        Assert.Equal(0, (long)FirstStop(session)["paymentAmount"]);
    }

    [Fact]
    public void EditingAStopCompletesItAndReturnsTwoScreens()
    {
        using var session = Session.OnRouteDetails();

        // Editing the second stop opens its details directly, without heading to or arriving at
        // the stop.
        session.Send("tap Edit 2");
        var screen = session.Send("show");
        Assert.Contains("label: Alternator core return", screen);
        Assert.Contains("label: Not Picked Up", screen);
        session.Send("tap Delivered");
        session.Send("tap Picked Up");
        session.Send("tap Next");
        session.Send("pick _paymentKindPicker Credit Card");
        session.Send("type _signatureNameField Dana");
        session.Send("draw _signaturePad 10,10 50,40");
        session.Send("tap Complete Stop");

        Assert.Contains("screen: Route Details", session.Send("show"));
        Assert.Contains("completeStop                 stop=7c23dbed", session.ServerLog);
        // An edit completes the stop without an arrival call, and the chosen payment kind is
        // stored on the server as an integer.
        Assert.DoesNotContain("arriveStop", session.ServerLog);
        Assert.Equal(2, (int)session.ServerRoute["stops"]![1]!["paymentKind"]);
    }
}
