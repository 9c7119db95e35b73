// Shows or hides the typed passwords of the setup page's password fields.
function showPassword() {
    document.querySelectorAll(".password-input").forEach(function (input) {
        input.type = input.type === "password" ? "text" : "password";
    });
}
