/*
 * Collects payment details, a signer's name and a drawn signature for the selected stop of
 * App.CurrentRoute, and writes them back to that stop. The constructor fills the bindable
 * properties and entry fields from the stop. If the stop has already completed, it shows the
 * stored signature image in place of the pad. Sync checks the required fields for the chosen
 * payment kind, copies the values onto the stop and persists the route. Back and clear call Sync
 * without alerts and complete calls it with alerts. After a successful Sync, complete captures the
 * pad as image bytes when the stop is not yet completed, then passes them with the editing flag to
 * App.HandleSignatureFormComplete.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Core.Platform;

using Microsoft.Maui.Controls;

using MauiRouteApp.Datatier;
using MauiRouteApp.Datatier.Maindefs;
using MauiRouteApp.Datatier.Messages;

namespace MauiRouteApp.Views;

/// <summary>
/// The form for shopper's to add payment and signature information
/// </summary>
public partial class SignatureForm : ContentPage, IQueryAttributable
{
    /// <summary>
    /// OnPaymentCollectedChanged sets this to red when the amount text does not parse, and to black
    /// otherwise.
    /// </summary>
    public static readonly BindableProperty PaymentCollectedColorProperty =
        BindableProperty.Create(nameof(PaymentCollectedColor), typeof(Color), typeof(SignatureForm), defaultValue: Color.FromRgba("000000FF"), defaultBindingMode: BindingMode.TwoWay);

    public static readonly BindableProperty NotesProperty =
        BindableProperty.Create(nameof(Notes), typeof(string), typeof(SignatureForm), defaultValue: "", defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// Set true once drawing starts on the pad and reset by clear or by a successful capture.
    /// Together with SignatureImageVisible, it decides whether Sync counts the signature as
    /// present.
    /// </summary>
    public static readonly BindableProperty IsDirtyProperty =
        BindableProperty.Create(nameof(IsDirty), typeof(bool), typeof(SignatureForm), defaultValue: false, defaultBindingMode: BindingMode.TwoWay);

    public static readonly BindableProperty IsCompleteEnabledProperty =
        BindableProperty.Create(nameof(IsCompleteEnabled), typeof(bool), typeof(SignatureForm), defaultValue: false, defaultBindingMode: BindingMode.TwoWay);

    public static readonly BindableProperty SelectedPaymentKindProperty =
        BindableProperty.Create(nameof(SelectedPaymentKind), typeof(PaymentKindWrapper), typeof(SignatureForm), defaultValue: null, defaultBindingMode: BindingMode.TwoWay);

    public static readonly BindableProperty SignatureNameProperty =
        BindableProperty.Create(nameof(SignatureName), typeof(string), typeof(SignatureForm), defaultValue: "", defaultBindingMode: BindingMode.TwoWay);
    
    /// <summary>
    /// True once a stored or freshly captured signature image has replaced the pad.
    /// </summary>
    public static readonly BindableProperty SignatureImageVisibleProperty =
        BindableProperty.Create(nameof(SignatureImageVisible), typeof(bool), typeof(SignatureForm), defaultValue: false, defaultBindingMode: BindingMode.TwoWay);
    
    private ImageFormat _signatureImageFormat;
    /// <summary>
    /// Set from the "isEditing" route query and copied into CompleteEventArgs.IsEditing when
    /// completing.
    /// </summary>
    private bool _isEditing = false;
    
    public event EventHandler Back;

    /// <summary>
    /// Re-evaluated on every read, because hasDeliveries looks at the selected stop each time.
    /// </summary>
    public string FormTitle {
        get {
            return hasDeliveries ? "Payment & Signature" : "Signature";
        }
    }

    public List<PaymentKindWrapper> PaymentKindOptions { get; set; }
    
    public bool ShouldShowPaymentSection { get { return hasDeliveries; }}
    
    public bool ShouldNotShowPaymentSection { get { return !ShouldShowPaymentSection; }}
    

    /// <summary>
    /// The entered amount as a scaled integer from Fixed.Scale, or null when the text does not
    /// parse. It is plain, not bindable, and only OnPaymentCollectedChanged assigns it.
    /// </summary>
    public long? PaymentCollected {get; set;}

    public Color PaymentCollectedColor {
        get => GetValue(PaymentCollectedColorProperty) as Color;
        set => SetValue(PaymentCollectedColorProperty, value);
    }
    
    public string Notes {
        get => GetValue(NotesProperty) as string;
        set => SetValue(NotesProperty, value);
    }

    public bool? IsDirty {
        
        get => GetValue(IsDirtyProperty) as bool?;
        
        set => SetValue(IsDirtyProperty, value);
    }
    
    public bool? IsCompleteEnabled {
        get => GetValue(IsCompleteEnabledProperty) as bool?;

        set => SetValue(IsCompleteEnabledProperty, value);
    }

    public PaymentKindWrapper SelectedPaymentKind {
        get => GetValue(SelectedPaymentKindProperty) as PaymentKindWrapper;

        set => SetValue(SelectedPaymentKindProperty, value);
    }
    
    public string SignatureName {
        get => GetValue(SignatureNameProperty) as string;

        set => SetValue(SignatureNameProperty, value);
    }
    
    public bool? SignatureImageVisible {
        get => GetValue(SignatureImageVisibleProperty) as bool?;

        set => SetValue(SignatureImageVisibleProperty, value);
    }

    private bool hasDeliveries => (App.CurrentRoute.SelectedStop.totalDeliveries > 0);
    
    /// <summary>
    /// The currency symbol such as "$"
    /// </summary>
    public string CurrencySymbol { get; set; } = "$";

    public SignatureForm()
    {
        // A stop with deliveries gets all five payment kinds; a stop without them gets only none.
        List<PaymentKindWrapper> buildOptions()
        {
            if (hasDeliveries)
            {
                return new List<PaymentKindWrapper>
                {
                    new PaymentKindWrapper(PaymentKind.none),
                    new PaymentKindWrapper(PaymentKind.cash),
                    new PaymentKindWrapper(PaymentKind.check),
                    new PaymentKindWrapper(PaymentKind.creditCard),
                    new PaymentKindWrapper(PaymentKind.moneyOrder)
                };
            }
            return new List<PaymentKindWrapper> { new PaymentKindWrapper(PaymentKind.none) };
        }
        
        // Must run before any named element such as CompleteStopButton or the entry fields is used
        // below.
        this.InitializeComponent();
        // The button awaits the Task-returning handler rather than the async void click handler.
        this.CompleteStopButton.PressedAsync = HandleCompleteButtonClickedAsync;
        PaymentKindOptions = buildOptions();
        
        
        var currentStop = App.CurrentRoute.SelectedStop;
        
        Notes = currentStop.notes;

        if (currentStop.HasCompleted)
        {
            // Matches on the stored kind. If that kind is not among the options, FirstOrDefault
            // gives null and the picker starts empty. For example, a stop without deliveries whose
            // kind is cash matches nothing, and the single-option step below then selects none.
            SelectedPaymentKind = PaymentKindOptions.FirstOrDefault(o => (o.paymentKind == currentStop.paymentKind));
        }
        
        SignatureName = currentStop.signatureName;

        _paymentReferenceNumberField.Text = currentStop.paymentReferenceNumber;

        // Stored amounts are scaled integers; Fixed.Unscale is the counterpart of the Fixed.Scale
        // used when reading the entry.
        var paymentDueValue = Fixed.Unscale(currentStop.totalCODAmount);
        _paymentDueField.Text = Formatters.FormatMoney(paymentDueValue); 
        _paymentCollectedField.Text = Fixed.Unscale(currentStop.paymentAmount).ToString();

        if (currentStop.HasCompleted)
        {
            // Looks for a queued signature upload for this stop. If one exists, the image comes
            // from the file that request holds; otherwise it is fetched from the server by stop
            // id.
            var existingCompleteStopRequest = Api.RequestQueue.FirstOrDefault((Request req) => {
                return (req is UploadStopCompleteSignatureRequest) && ((req as UploadStopCompleteSignatureRequest).stop_id == currentStop._id);
            });
            if (existingCompleteStopRequest == null)
            {
                _signatureImage.Source = ImageSource.FromUri(new Uri(Api.ServerAddress + "/getstopcompletesignature/" + currentStop._id));
            } else
            {
                UploadStopCompleteSignatureRequest stopCompleteRequest = (UploadStopCompleteSignatureRequest) existingCompleteStopRequest;
                _signatureImage.Source = App.CrossStorage.ImageSourceFromFile(stopCompleteRequest.signatureData.FilePath);
            }
            
            // Hiding the pad and showing the image also lets Sync's signature check pass through
            // SignatureImageVisible.
            SignatureImageVisible = true;
            this._signaturePad.IsVisible = false;
        }
        
        // If there's only a single option in the picker, the Picker gets confused and doesn't bind the value
        if (PaymentKindOptions.Count == 1)
        {
            var option = (PaymentKindOptions.FirstOrDefault());
            if (option != null)
            {
                SelectedPaymentKind = option;
            }
        }
        
        // Set last, so bindings pick up the values already assigned above.
        this.BindingContext = this;
    }

    
    /// <summary>
    /// Takes the "isEditing" flag, which is passed on in the complete event's IsEditing
    /// </summary>
    /// <param name="query">query provided by the router</param>
    void IQueryAttributable.ApplyQueryAttributes(IDictionary<string, object> query)
    {
            
        // A missing or non-bool value leaves _isEditing at false.
        if (query.ContainsKey("isEditing")) {
            
            if (query.TryGetValue("isEditing", out var editingValue) && editingValue is bool editingBool) {
                _isEditing = editingBool;
            }
            
        }
    }
    

    /// <summary>
    /// Marking the form dirty is what makes Sync accept a drawn but not yet captured signature.
    /// </summary>
    private void OnDrawStarted(object sender, EventArgs e) {
        
        this.IsDirty = true;
        
        // Closes any open keyboard so it does not cover the pad; these calls are not awaited.
        _paymentCollectedField.HideKeyboardAsync(CancellationToken.None);
        _paymentReferenceNumberField.HideKeyboardAsync(CancellationToken.None);
        _notesField.HideKeyboardAsync(CancellationToken.None);
        _signatureNameField.HideKeyboardAsync(CancellationToken.None);
        
        Console.WriteLine("Drawing started on the signature pad.");
    }

    private void OnDrawCompleted(object sender, EventArgs e) {
        
        Console.WriteLine("Drawing comleted on the signature pad.");
        
    }
    
    /// <summary>
    /// Empty or whitespace text counts as 0. Digits past the second decimal are cut, not rounded:
    /// "12.349" splits into "12" and "349" and becomes "12.34". That text is written back to the
    /// entry and then parsed and scaled. Writing it back changes the text again, but the second
    /// pass finds at most two decimals and leaves it unchanged. Text with two dots, such as
    /// "1.2.3", splits into three parts, skips truncation, fails double.Parse and returns null.
    /// </summary>
    private long? GetPaymentCollected()
    {
        var text = _paymentCollectedField.Text;
        if (string.IsNullOrWhiteSpace(text))
        {
            text = "0";
        }

        // Handle the case where the user typed a number with more than 2 decimals
        var textArray = text.Split('.');
        if ((textArray.Length == 2) && (textArray[1].Length > 2))
        {
            textArray[1] = textArray[1].Substring(0, 2);
            text = textArray[0] + "." + textArray[1];
            _paymentCollectedField.Text = text;
        }
        
        try
        {
            return Fixed.Scale(double.Parse(text));
        } catch {
            
            return null;
        }
        
    }
    
    /// <summary>
    /// Keeps PaymentCollected in step with the entry; text that does not parse shows in red.
    /// </summary>
    private void OnPaymentCollectedChanged(object sender, TextChangedEventArgs e)
    {
        // Runs on each text change, so PaymentCollected and the color always follow the current
        // entry text.
        PaymentCollected = GetPaymentCollected();
        PaymentCollectedColor = PaymentCollected == null ? Microsoft.Maui.Graphics.Colors.Red : Microsoft.Maui.Graphics.Colors.Black;
    }

    /// <summary>
    /// Saves quietly; if validation fails, nothing is written and no alert appears, and the result
    /// is ignored.
    /// </summary>
    private async void HandleBackButtonClicked(object sender, EventArgs e) {
        await Sync(false);
    }

    private async void HandleClearButtonClicked(object sender, EventArgs e) {
        
        var didConfirm = await this.DisplayAlert("Confirm Clear", "Are you sure you'd like to clear the signature?", "YES", "NO");
        
        if (!didConfirm)
        {
            return;
        }
        
        // With IsDirty false and no image shown, the silent Sync below fails its signature check,
        // so nothing is saved after a clear.
        this.IsDirty = false;
        _signaturePad.Clear();
        await Sync(false);
    }
    
    /// <summary>
    /// Sync runs first with alerts, so missing fields stop completion before the loading indicator
    /// appears.
    /// </summary>
    private async void HandleCompleteButtonClicked(object sender, EventArgs e) {

        // Update the UI before performing operations that cause the thread to lock (Synchronous code / I.O)
        if (!(await Sync(true)))
        {
            return;
        }
        
        // The capture and the completion call run inside ShowUntilDone, which wraps them with the
        // loading indicator.
        await this.LoadingIndicator.ShowUntilDone(async () =>
        {
            
            var currentStop = App.CurrentRoute.SelectedStop;
            
            CompleteEventArgs args = new CompleteEventArgs
            {
                Signature = null,
                IsEditing = this._isEditing
            };
            
            // An already completed stop has its signature stored elsewhere, so no capture happens
            // and args.Signature stays null.
            if (!currentStop.HasCompleted)
            {
        
                var lines = _signaturePad.Lines;
                // The pad's on-screen size is used as the output image size.
                var size = _signaturePad.Bounds.Size;
                using Stream signatureStream = await _signaturePad.GetImageStream(size.Width, size.Height, DrawingViewOutputOption.FullCanvas);
                if (signatureStream != null)
                {
                    // Copy to byte array before we exit this method or the stream will be disposed
                    long length = signatureStream.Length;
                    // The buffer is sized from the stream's Length, so the whole image is copied
                    // into a byte array that outlives the using scope.
                    byte[] streamBytes = new byte[length];
                    await signatureStream.ReadAsync(streamBytes, 0, streamBytes.Length);
                
                    // Create a new memory stream from the byte array to show in the UI
                    MemoryStream newMemoryStream = new MemoryStream(streamBytes);
            
                    // The factory hands back the same MemoryStream, built from the copied bytes
                    // rather than the disposed signature stream.
                    _signatureImage.Source = ImageSource.FromStream(() => newMemoryStream);
                    SignatureImageVisible = true;
                    this._signaturePad.IsVisible = false;
                    this.IsDirty = false;
                    // These bytes are what App.HandleSignatureFormComplete receives as the
                    // signature.
                    args.Signature = streamBytes;

                } else
                {
                    // GetImageStream gave no stream
                    throw new InvalidOperationException("ImageSource is not a StreamImageSource.");
                }
                
                
                
            }
            
            await App.HandleSignatureFormComplete(this, args);
        });


    }
    
    /// <summary>
    /// Same steps as HandleCompleteButtonClicked, but returns a Task so
    /// CompleteStopButton.PressedAsync can await it.
    /// </summary>
    private async Task HandleCompleteButtonClickedAsync()
    {
        if (!(await Sync(true)))
        {
            return;
        }
        
        await this.LoadingIndicator.ShowUntilDone(async () =>
        {
            
            var currentStop = App.CurrentRoute.SelectedStop;
            
            CompleteEventArgs args = new CompleteEventArgs
            {
                Signature = null,
                IsEditing = this._isEditing
            };
            
            if (!currentStop.HasCompleted)
            {
        
                var lines = _signaturePad.Lines;
                var size = _signaturePad.Bounds.Size;
                using Stream signatureStream = await _signaturePad.GetImageStream(size.Width, size.Height, DrawingViewOutputOption.FullCanvas);
                if (signatureStream != null)
                {
                    // Copy to byte array before we exit this method or the stream will be disposed
                    long length = signatureStream.Length;
                    byte[] streamBytes = new byte[length];
                    await signatureStream.ReadAsync(streamBytes, 0, streamBytes.Length);
                
                    // Create a new memory stream from the byte array to show in the UI
                    MemoryStream newMemoryStream = new MemoryStream(streamBytes);
            
                    _signatureImage.Source = ImageSource.FromStream(() => newMemoryStream);
                    SignatureImageVisible = true;
                    this._signaturePad.IsVisible = false;
                    this.IsDirty = false;
                    args.Signature = streamBytes;

                } else
                {
                    // GetImageStream gave no stream
                    throw new InvalidOperationException("ImageSource is not a StreamImageSource.");
                }
                
                
                
            }
            
            await App.HandleSignatureFormComplete(this, args);
        });


    }

    /// <summary>
    /// Collects every missing field before deciding, so one alert can list them all. It returns
    /// false without touching the stop when any field is missing. Otherwise it copies the form onto
    /// the stop, persists the route and returns true.
    /// </summary>
    private async Task<bool> Sync(bool showErrors)
    {

        var currentStop = App.CurrentRoute.SelectedStop;

        // - : NULL VALIDATION :- //

        var nullValidationErrors = new List<string>();

        // A missing selection counts as no payment type.
        if (SelectedPaymentKind?.paymentKind == null) {
            // A null selection and a wrapper without a kind are both reported as a missing Payment
            // Type.
            nullValidationErrors.Add("Payment Type");
        }
        
        // Only an exact empty string counts as missing; whitespace is accepted.
        if (_signatureNameField.Text == "") {
            nullValidationErrors.Add("Name");
        }

        // A signature counts as present if an image is shown or the pad has been drawn on since
        // the last clear.
        if (SignatureImageVisible == false && IsDirty == false) {
            nullValidationErrors.Add("Signature");
        }

        // Credit card and cash need only a readable amount.
        if (SelectedPaymentKind?.paymentKind == PaymentKind.creditCard) {

            if (PaymentCollected == null) {
                nullValidationErrors.Add("Payment Collected");
            }
        }

        if (SelectedPaymentKind?.paymentKind == PaymentKind.cash) {
            
            if (PaymentCollected == null) {
                nullValidationErrors.Add("Payment Collected");
            }
        }
        // Money order and check need both an amount and a reference number. For example, a check
        // with amount "abc" and an empty reference lists "Payment Collected" and "Reference
        // Number" on separate lines.
        if (SelectedPaymentKind?.paymentKind == PaymentKind.moneyOrder) {
            
            if (PaymentCollected == null) {
                nullValidationErrors.Add("Payment Collected");
            }

            if (_paymentReferenceNumberField.Text == "") {
                nullValidationErrors.Add("Reference Number");
            }
        }

        if (SelectedPaymentKind?.paymentKind == PaymentKind.check) {
            
            if (PaymentCollected == null) {
                nullValidationErrors.Add("Payment Collected");
            }

            if (_paymentReferenceNumberField.Text == "") {
                nullValidationErrors.Add("Reference Number");
            }
        }

        if (nullValidationErrors.Count > 0) {
            
            if (showErrors) {
                // With showErrors false, the failure is silent and only the return value reports
                // it.
                await this.DisplayAlert("Required Field Missing", String.Join("\n", nullValidationErrors), "OK");
            }
            
            return false;
        } 

        currentStop.notes = Notes;
        // SelectedPaymentKind is non-null here, since a null one added an error and returned
        // above.
        currentStop.paymentKind = SelectedPaymentKind.paymentKind;
        currentStop.signatureName = _signatureNameField.Text;
        currentStop.paymentReferenceNumber = _paymentReferenceNumberField.Text;

        // Only the kinds checked above need a readable amount; with payment kind none, text that
        // does not parse stores 0.
        currentStop.paymentAmount = PaymentCollected ?? 0;

        // Persists the whole current route, which includes the values just copied onto the stop.
        await App.PersistCurrentRoute();
        

       
        return true;
    }
    

    private void OnPaymentKindSelectedIndexChanged(object sender, EventArgs e)
    {
        // If the selected item is not a PaymentKindWrapper, or the selection is cleared, this
        // gives null, and Sync reports it as a missing Payment Type.
        Picker picker = sender as Picker;
        this.SelectedPaymentKind = (picker.SelectedItem as PaymentKindWrapper);
    }

    private void PresentPaymentKindPicker(object sender, EventArgs e) {
        
        if (_paymentKindPicker.IsFocused)
        {
            // Forcing a re-focus even if it's already focused prevents the picker from entering an invalid state whereby it's no longer responsive to user interaction
            _paymentKindPicker.Unfocus();
        }
        
        // Focusing the picker opens its list.
        _paymentKindPicker.Focus();
        
    }

    /// <summary>
    /// Event argument sent with the Complete event.
    /// </summary>
    public class CompleteEventArgs : EventArgs {
        /// <summary>
        /// Bytes of the captured pad image, or null when the stop had already completed.
        /// </summary>
        public byte[] Signature;
        /// <summary>
        /// Copied from the "isEditing" route query applied to this page.
        /// </summary>
        public bool IsEditing;
    }
    
    
    
}
