// Composer form: the field bindings and the form model, filled in when the form is packaged.
{0}
var submitButtonId = "{1}";
